/*
 * Inserts groups of mesh data into the active drawing's model space as SubDMesh entities, each
 * with per-vertex UVs, a texture material and vertex colors sampled from the texture image.
 * Inserir does all the work in one locked transaction. Each vertex is offset and converted through
 * the georef, then faces, UVs and the material are added. CriarMaterial builds the material with
 * Mapeador, whose projection settings come from the shared static ModoTextura through Combinacao.
 * InverterV is read both when UVs are written and when pixels are sampled, so the two stay
 * consistent. The remaining methods set display system variables and queue shading commands, or
 * rebuild existing prefixed materials with the current mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;
using ZdApp     = ZwSoft.ZwCAD.ApplicationServices.Application;
using DwgDoc    = ZwSoft.ZwCAD.ApplicationServices.Document;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Modelo em malha texturizada por material: cada grupo vira um SubDMesh com
    /// VertexTextureArray para as coordenadas UV e um material com a imagem da textura.
    /// </summary>
    public static class MalhaTexturizada
    {
        /// <summary>
        /// Totals returned by Inserir. Grupos, Faces and Vertices count only groups that finished
        /// without an exception. ComTextura counts groups given a material, and ComCorPorVertice
        /// counts those whose pixel sampling succeeded.
        /// </summary>
        public class Resultado
        {
            public int Grupos;
            public int Faces;
            public int Vertices;
            public int ComTextura;
            public int ComCorPorVertice;
            public List<string> Avisos = new List<string>();
        }

        // O glTF tem a origem do V no canto SUPERIOR da imagem; o desenho espera a origem embaixo.
        public static bool InverterV = true;
        /// <summary>
        /// Every AutoTransform value in enum order. Its length times that of _repeticoes gives
        /// TotalModos, and Combinacao indexes it with m / _repeticoes.Length.
        /// </summary>
        private static readonly Array _transformacoes = Enum.GetValues(typeof(ZwSoft.ZwCAD.GraphicsInterface.AutoTransform));
        /// <summary>
        /// Order matters because Combinacao picks the entry with m % Length: even modes get Clamp
        /// and odd modes get Tile.
        /// </summary>
        private static readonly Tiling[] _repeticoes =
                    {
                              Tiling.Clamp
                        , Tiling.Tile
                    };

        /// <summary>Cor por vértice = a cor do pixel do UV (amostra 1 px da imagem).</summary>
        private static ZwSoft.ZwCAD.Colors.EntityColor[] CoresDosVertices(GrupoMalha grupo, string imagem)
        {
            // Any failure returns null, and Inserir then just skips vertex colors. Failures
            // include an unreadable image or UVs shorter than two values per vertex.
            try
            {
                using (var bmp = new Bitmap(imagem))
                {
                    int w = bmp.Width;
                    int h = bmp.Height;
                    var rect = new Rectangle(0, 0, w, h);
                    // Locking as Format32bppArgb yields 4 bytes per pixel stored in B, G, R, A
                    // order whatever the source format. That is why the offset uses x * 4 and the
                    // color reads off + 2, off + 1 and off.
                    BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    byte[] px;
                    try
                    {
                        // The whole locked buffer is copied to managed memory before UnlockBits.
                        // Rows may be padded, so they are addressed by the stride rather than by w
                        // * 4.
                        px = new byte[Math.Abs(data.Stride) * h];
                        Marshal.Copy(data.Scan0, px, 0, px.Length);
                    }
                    finally { bmp.UnlockBits(data); }

                    int stride = Math.Abs(data.Stride);
                    var cores = new ZwSoft.ZwCAD.Colors.EntityColor[grupo.TotalVertices];

                    for (int i = 0; i < cores.Length; i++)
                    {
                        double u = grupo.Uvs[i * 2];
                        double v = grupo.Uvs[i * 2 + 1];
                        // Mesma correção do V aplicada aos vértices.
                        if (InverterV) v = 1.0 - v;

                        // Nearest-pixel sampling: the UV is clamped to [0, 1], scaled to the last
                        // pixel index and truncated. For example, w = 256 and u = 0.5 give x =
                        // (int)127.5 = 127, and u = 1.3 clamps to 1, giving x = 255.
                        int x = (int)(Clamp01(u) * (w - 1));
                        // With InverterV set, v = 0.2 becomes 0.8 and, with h = 100, y = (int)(0.8
                        // * 99) = 79.
                        int y = (int)(Clamp01(v) * (h - 1));
                        int off = y * stride + x * 4;

                        cores[i] = new ZwSoft.ZwCAD.Colors.EntityColor(px[off + 2], px[off + 1], px[off]);
                    }
                    return cores;
                }
            }
            catch { return null; }
        }

        private static double Clamp01(double v)
            => v < 0 ? 0 : (v > 1 ? 1 : v);

        /// <summary>
        /// Each group with faces becomes one SubDMesh on layer camada. A group that throws is
        /// disposed and reported in Avisos while the others go on. Nothing is stored until the
        /// single Commit. The method needs an active document.
        /// </summary>
        public static Resultado Inserir(
            List<GrupoMalha> grupos,
            GeorefTransform  georef,
            double offsetX, double offsetY, double offsetZ,
            string camada,
            string prefixoMaterial = "GEOM_TEX")
        {
            DwgDoc doc = ZdApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            var res = new Resultado();

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Called before any mesh has its Layer set to camada.
                EntityFactory.GarantirCamada(tr, db, camada);
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var dicMat = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);

                // Advances only for groups that succeed. It seeds the material-name search and
                // labels error messages, so a label gives the count of earlier successful groups.
                int indiceMat = 0;

                foreach (GrupoMalha grupo in grupos)
                {
                    // Groups without faces are skipped silently and not counted.
                    if (grupo.TotalFaces == 0) continue;

                    var mesh = new SubDMesh();
                    try
                    {
                        var vertices = new Point3dCollection();

                        // Vertices is flat x, y, z triples, and the offsets are added before
                        // georef conversion. For example, (10, 20, 5) with offsets (100, 0, -5) is
                        // passed to MundoParaDesenho as (110, 20, 0).
                        for (int i = 0; i < grupo.TotalVertices; i++)
                        {
                            double x = grupo.Vertices[i * 3]     + offsetX;
                            double y = grupo.Vertices[i * 3 + 1] + offsetY;
                            double z = grupo.Vertices[i * 3 + 2] + offsetZ;

                            // Conversão das coordenadas do modelo para as do desenho.
                            (double dx, double dy, double dz) = georef.MundoParaDesenho(x, y, z);
                            vertices.Add(new ZwSoft.ZwCAD.Geometry.Point3d(dx, dy, dz));
                        }

                        // Faces: 3 índices por face, prefixados com o tamanho.
                        var faceArray = new Int32Collection();
                        // Each face is written as its vertex count followed by its indices, so two
                        // triangles give 8 entries: 3, a, b, c, 3, d, e, f.
                        for (int f = 0; f < grupo.TotalFaces; f++)
                        {
                            faceArray.Add(3);
                            faceArray.Add(grupo.Faces[f * 3]);
                            faceArray.Add(grupo.Faces[f * 3 + 1]);
                            faceArray.Add(grupo.Faces[f * 3 + 2]);
                        }

                        // Uses smoothing level 0.
                        mesh.SetSubDMesh(vertices, faceArray, 0);
                        mesh.Layer = camada;

                        // UV na ordem dos vértices: u em X, v em Y.
                        if (grupo.Uvs != null)
                        {
                            var uvs = new Point3dCollection();
                            for (int i = 0; i < grupo.TotalVertices; i++)
                            {
                                double u = grupo.Uvs[i * 2];
                                double v = grupo.Uvs[i * 2 + 1];

                                // One UV per vertex in vertex order, stored as (u, v, 0); with
                                // InverterV set, v = 0.25 is stored as 0.75.
                                uvs.Add(new ZwSoft.ZwCAD.Geometry.Point3d(u, InverterV ? 1.0 - v : v, 0));
                            }
                            mesh.VertexTextureArray = uvs;
                        }

                        space.AppendEntity(mesh);
                        tr.AddNewlyCreatedDBObject(mesh, true);

                        // Material por textura.
                        if (!string.IsNullOrEmpty(grupo.Textura) && File.Exists(grupo.Textura))
                        {
                            // The name starts at the prefix plus indiceMat padded to four digits
                            // and counts up until it is free. For example, indiceMat = 3 with
                            // _0003 and _0004 taken yields GEOM_TEX_0005.
                            string nome = $"{prefixoMaterial}_{indiceMat:0000}";
                            for (int n = indiceMat + 1; dicMat.Contains(nome); n++)
                                nome = $"{prefixoMaterial}_{n:0000}";
                            CriarMaterial(tr, dicMat, nome, grupo.Textura);
                            mesh.Material = nome;
                            res.ComTextura++;

                            // Cor por vértice amostrada no mesmo UV de cada vértice.
                            if (grupo.Uvs != null)
                            {
                                // Sampling only happens when the texture file exists and UVs are
                                // present, so every vertex has a UV to read.
                                var cores = CoresDosVertices(grupo, grupo.Textura);
                                if (cores != null)
                                {
                                    mesh.VertexColorArray = cores;
                                    res.ComCorPorVertice++;
                                }
                            }
                        }
                        else if (grupo.Textura != null)
                        {
                            // A non-null Textura that is empty or points to a missing file gives a
                            // warning; a null Textura gives none.
                            res.Avisos.Add($"textura não encontrada: {Path.GetFileName(grupo.Textura)}");
                        }

                        res.Grupos++;
                        res.Faces   += grupo.TotalFaces;
                        res.Vertices += grupo.TotalVertices;
                        indiceMat++;
                    }
                    catch (Exception ex)
                    {
                        // indiceMat is not incremented here, so the next group reuses the same
                        // starting index.
                        mesh.Dispose();
                        res.Avisos.Add($"grupo {indiceMat}: {ex.Message}");
                    }
                }

                // Commits even when some groups failed, so the successful meshes are kept.
                tr.Commit();
            }

            return res;
        }

        // ── Combinações de mapeamento do Mapper (cada AutoTransform × cada tiling) ─────────────
        // Tiling: só Clamp e Tile.

        public static int TotalModos => _transformacoes.Length * _repeticoes.Length;

        /// <summary>
        /// Shared mode read by Mapeador for new materials and for ReaplicarMateriais. Any int works
        /// because Combinacao wraps it.
        /// </summary>
        public static int ModoTextura;

        private static void Combinacao(
            int modo,
            out ZwSoft.ZwCAD.GraphicsInterface.AutoTransform auto,
            out Tiling repeticao)
        {
            // The double modulo maps negatives into [0, TotalModos). For example, modo = -1 gives
            // m = TotalModos - 1, which is odd, so it selects the last AutoTransform with Tile.
            int m      = ((modo % TotalModos) + TotalModos) % TotalModos;
            int numRep = _repeticoes.Length;
            auto      = (ZwSoft.ZwCAD.GraphicsInterface.AutoTransform)_transformacoes.GetValue(m / numRep);
            repeticao = _repeticoes[m % numRep];
        }

        /// <summary>
        /// Readable label for a mode number, using the same wrapping as Mapeador.
        /// </summary>
        public static string DescricaoModo(int modo)
        {
            Combinacao(modo, out var t, out Tiling r);
            return $"AutoTransform.{t} + Tiling.{r}";
        }

        /// <summary>
        /// Mapper do material da malha: projeção planar com o AutoTransform e o tiling
        /// do modo atual (ModoTextura).
        /// </summary>
        private static Mapper Mapeador()
        {
            Combinacao(ModoTextura, out var auto, out Tiling repetir);

            // Planar projection with the same tiling for U and V and an identity transform.
            return new Mapper(Projection.Planar, repetir, repetir, auto,
                              Matrix3d.Identity);
        }

        /// <summary>
        /// Any entry already under this name is erased and removed first, then a fresh material is
        /// stored and registered with the transaction.
        /// </summary>
        private static void CriarMaterial(
            Transaction tr, DBDictionary dic, string nome, string imagem)
        {
            if (dic.Contains(nome))
            {
                ((DBObject)tr.GetObject(dic.GetAt(nome), OpenMode.ForWrite)).Erase();
                dic.Remove(nome);
            }

            var mat = new Material { Name = nome };

            var textura = new ImageFileTexture { SourceFileName = imagem };
            var mapaTextura = new MaterialMap(
                Source.File, imagem, textura, 1.0, Mapeador());

            // White diffuse color at full weight, combined with the image map.
            var cor = new EntityColor(255, 255, 255);
            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, cor), mapaTextura);

            // A imagem da malha é o próprio modelo: auto-ilumina e não reflete.
            mat.SelfIllumination = 1.0;
            mat.Reflectivity     = 0.0;
            mat.TwoSided = true;

            // Stores the material in the dictionary and then adds it to the transaction, so it is
            // written on commit.
            dic.SetAt(nome, mat);
            tr.AddNewlyCreatedDBObject(mat, true);
        }

        /// <summary>
        /// Ajusta as SysVars de visualização para malha texturizada e suavizada e faz Regen.
        /// </summary>
        /// <returns>Variáveis realmente aplicadas na versão atual.</returns>
        public static string AplicarSysvarsMalha()
        {
            // Elapsed milliseconds are recorded in Cronometro in the finally block, so timing is
            // kept even if an exception escapes.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return AplicarSysvarsMalha_Medido(); }
            finally { GalmeRen.VelbeLia.Core.Cronometro.Add("ZWCAD: ajustar variáveis de malha + regen", sw.Elapsed.TotalMilliseconds); }
        }
        private static string AplicarSysvarsMalha_Medido()
        {
            var aplicadas = new System.Collections.Generic.List<string>();

            // Every setting goes through Definir, so variables that are rejected are skipped and
            // only the accepted ones appear in the returned text.
            Definir("VSMATERIALMODE", (short)2, aplicadas);   // texturizado + suavizado
            Definir("VSEDGES", (short)0, aplicadas);          // sem arestas
            Definir("VSFACECOLORMODE", (short)0, aplicadas);  // face mostra material normal

            Definir("VSLIGHTINGQUALITY", (short)2, aplicadas);
            Definir("VSSHADOWS", (short)0, aplicadas);
            Definir("VSSILHEDGES", (short)0, aplicadas);         // sem silhuetas
            Definir("VSOBSCUREDEDGES", (short)0, aplicadas);     // sem arestas obscurecidas

            Definir("FACETRES", (short)10, aplicadas);
            Definir("DISPSILH", (short)0, aplicadas);

            // Regen errors and a missing document are ignored.
            try { ZdApp.DocumentManager.MdiActiveDocument?.Editor.Regen(); } catch { }
            
            // Returns the accepted variable names joined by commas, or a placeholder when none
            // were accepted.
            return aplicadas.Count == 0
                ? "(nenhuma disponível nesta versão)"
                : string.Join(", ", aplicadas);
        }

        /// <summary>
        /// SysVars + forçar o sombreamento pela linha de comando ("_SHADEMODE").
        /// </summary>
        /// <returns>Variáveis realmente aplicadas na versão atual.</returns>
        public static string PrepararViewport()
        {
            // The two SHADEMODE commands are queued with SendStringToExecute, so they run in order
            // after this method returns, after the regen above.
            string aplicadas = AplicarSysvarsMalha();

            var doc = ZdApp.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
            doc.SendStringToExecute("._SHADEMODE\n_G\n", true, false, true);
            return aplicadas;
        }
        
        /// <summary>
        /// Tenta aplicar uma SysVar; as que não existem nesta versão são simplesmente puladas.
        /// </summary>
        private static void Definir(string variavel, short valor, System.Collections.Generic.List<string> aplicadas)
        {
            // The name is added only when SetSystemVariable did not throw.
            try { ZdApp.SetSystemVariable(variavel, valor); aplicadas.Add(variavel); } catch { }
        }

        /// <summary>
        /// Reaplica as configurações de visualização da malha.
        /// </summary>
        public static void ForcarRenderizacao() => PrepararViewport();

        /// <summary>
        /// Refaz os materiais já gravados com o prefixo informado usando o Mapper atual.
        /// </summary>
        public static int ReaplicarMateriais(string prefixo = "GEOM_TEX")
        {
            // For each material whose key starts with the prefix, the image path is taken from its
            // current diffuse map and the diffuse is rebuilt with the current Mapeador. Materials
            // with an empty or missing path are left unchanged. Returns how many were rebuilt.
            var doc = ZdApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            int alterados = 0;

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);

                foreach (DBDictionaryEntry par in dic)
                {
                    // The prefix test ignores case, so "geom_tex_0001" matches too.
                    if (!par.Key.StartsWith(prefixo, System.StringComparison.OrdinalIgnoreCase)) continue;

                    var mat = (Material)tr.GetObject(par.Value, OpenMode.ForWrite);
                    string imagem = mat.Diffuse.Map.SourceFileName;
                    if (string.IsNullOrEmpty(imagem) || !System.IO.File.Exists(imagem)) continue;

                    var textura = new ImageFileTexture { SourceFileName = imagem };
                    var mapaTextura = new MaterialMap(
                        Source.File, imagem, textura, 1.0, Mapeador());

                    var cor = new EntityColor(255, 255, 255);
                    mat.Diffuse = new MaterialDiffuseComponent(
                        new MaterialColor(Method.Override, 1.0, cor), mapaTextura);
                    alterados++;
                }
                tr.Commit();
            }

            // Runs after the commit and outside the document lock, then reapplies the view
            // settings.
            PrepararViewport();

            return alterados;
        }
    }
}
