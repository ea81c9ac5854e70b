using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using Bricscad.ApplicationServices;
using Teigha.Colors;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.GraphicsInterface;
using Application = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Importa a malha OBJ já em coordenadas do desenho e aplica uma textura por grupo (submodelo do modelo 3D).
/// Cada grupo vira um SubDMesh com coordenadas de textura por vértice, um material com a imagem
/// (mapeador planar) e, quando há UVs, uma cor por vértice amostrada da própria imagem.
/// </summary>
public static class MalhaTexturizada
{
    /// <summary>Inverter a coordenada V da textura?</summary>
    public static bool InverterV = true;

    /// <summary>Índice da combinação AutoTransform × Tiling usada no mapeador do material (ver <see cref="DescricaoModo"/>).</summary>
    public static int ModoTextura = 0;

    public class Resultado
    {
        public int Grupos;
        public int Faces;
        public int Vertices;
        public int ComTextura;
        /// <summary>Grupos com VertexColorArray (RGB amostrado da imagem de cada vértice).</summary>
        public int ComCorPorVertice;
        public List<string> Avisos = new();
    }

    /// <summary>Cor de cada vértice = pixel da imagem em seu UV (aproximação de 1 cor por vértice, que o SubDMesh suporta).</summary>
    private static EntityColor[] CoresDosVertices(GrupoMalha grupo, string imagem)
    {
        try
        {
            // The bitmap is loaded only to sample pixels; any load or lock failure returns null,
            // and the caller then keeps the mesh without vertex colours.
            using var bmp = new System.Drawing.Bitmap(imagem);
            int w = bmp.Width, h = bmp.Height;
            var rect = new System.Drawing.Rectangle(0, 0, w, h);
            // Locking as 32bpp ARGB gives 4 bytes per pixel in B,G,R,A memory order whatever the
            // file's own format is, so the indexing below can assume x*4.
            var dados = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                     System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            byte[] px;
            try
            {
                // Stride can be negative for bottom-up bitmaps; its absolute value times the
                // height is the full buffer size.
                px = new byte[Math.Abs(dados.Stride) * h];
                Marshal.Copy(dados.Scan0, px, 0, px.Length);
            }
            finally { bmp.UnlockBits(dados); }
            // The row step is computed after UnlockBits, but it only reads the already captured
            // stride.
            int stride = Math.Abs(dados.Stride);

            var cores = new EntityColor[grupo.TotalVertices];
            // Precondition: Uvs holds two values per vertex; a shorter array throws, which the
            // outer catch turns into null.
            for (int i = 0; i < cores.Length; i++)
            {
                double u = grupo.Uvs[i * 2];
                double v = grupo.Uvs[i * 2 + 1];
                if (InverterV) v = 1.0 - v;
                // UVs are clamped to 0..1 and scaled to the last pixel, e.g. u=0.5 on a 1025-pixel
                // width gives x=512; out-of-range UVs take the edge pixel rather than wrapping.
                int x = (int)(Clamp01(u) * (w - 1));
                int y = (int)(Clamp01(v) * (h - 1));
                int o = y * stride + x * 4;      // BGRA
                // EntityColor takes R,G,B, so the bytes are read at offsets 2,1,0 of the BGRA
                // pixel.
                cores[i] = new EntityColor(px[o + 2], px[o + 1], px[o]);
            }
            return cores;
        }
        catch { return null; }
    }

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    public static Resultado Inserir(List<GrupoMalha> grupos, GeorefTransform georef,
                                    double offsetX, double offsetY, double offsetZ,
                                    string camada, string prefixoMaterial = "GEOM_TEX")
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        var res = new Resultado();

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EntityFactory.GarantirCamada(tr, db, camada, null);

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);

            int idx = 0;
            foreach (var g in grupos)
            {
                // Groups without faces are skipped without using an index, so material numbers
                // stay consecutive.
                if (g.TotalFaces == 0) continue;
                var mesh = new SubDMesh();
                try
                {
                    var pts = new Point3dCollection();
                    for (int i = 0; i < g.TotalVertices; i++)
                    {
                        // Offsets are added in world coordinates before the georeference, so they
                        // move the model before projection into the drawing.
                        var (wx, wy, wz) = georef.MundoParaDesenho(
                            g.Vertices[i * 3] + offsetX,
                            g.Vertices[i * 3 + 1] + offsetY,
                            g.Vertices[i * 3 + 2] + offsetZ);
                        pts.Add(new Point3d(wx, wy, wz));
                    }

                    var faces = new Int32Collection();
                    for (int f = 0; f < g.TotalFaces; f++)
                    {
                        // Each face is written as a count followed by its indices; only triangles
                        // are expected here.
                        faces.Add(3);
                        faces.Add(g.Faces[f * 3]);
                        faces.Add(g.Faces[f * 3 + 1]);
                        faces.Add(g.Faces[f * 3 + 2]);
                    }
                    // A smoothing level of 0 keeps the mesh faces exactly as given.
                    mesh.SetSubDMesh(pts, faces, 0);
                    mesh.Layer = camada;

                    // Coordenadas de textura por vértice (UV).
                    if (g.Uvs != null)
                    {
                        var uvs = new Point3dCollection();
                        for (int i = 0; i < g.TotalVertices; i++)
                        {
                            double u = g.Uvs[i * 2];
                            double v = g.Uvs[i * 2 + 1];
                            // The same V inversion is used here and when sampling colours, so the
                            // UVs and vertex colours read the image the same way.
                            uvs.Add(new Point3d(u, InverterV ? 1.0 - v : v, 0));
                        }
                        mesh.VertexTextureArray = uvs;
                    }

                    // The mesh is added to the database before the material and colour are set, so
                    // a failure after this point leaves it in the drawing.
                    ms.AppendEntity(mesh);
                    tr.AddNewlyCreatedDBObject(mesh, true);

                    bool temTex = !string.IsNullOrEmpty(g.Textura) && System.IO.File.Exists(g.Textura);
                    if (temTex)
                    {
                        // Names use the running index, e.g. GEOM_TEX_0003; a later import with the
                        // same prefix skips names already used, so earlier meshes keep their materials.
                        var nomeMat = $"{prefixoMaterial}_{idx:0000}";
                        for (int k = idx + 1; dic.Contains(nomeMat); k++) nomeMat = $"{prefixoMaterial}_{k:0000}";
                        CriarMaterial(tr, dic, nomeMat, g.Textura);
                        mesh.Material = nomeMat;
                        res.ComTextura++;

                        // Além do mapeamento UV: uma COR por vértice tirada da imagem em cada (u,v).
                        if (g.Uvs != null)
                        {
                            var cores = CoresDosVertices(g, g.Textura);
                            if (cores != null)
                            {
                                mesh.VertexColorArray = cores;
                                res.ComCorPorVertice++;
                            }
                        }
                    }
                    else if (g.Textura != null) res.Avisos.Add("textura não encontrada: " + System.IO.Path.GetFileName(g.Textura));

                    res.Grupos++;
                    res.Faces += g.TotalFaces;
                    res.Vertices += g.TotalVertices;
                    idx++;
                }
                catch (Exception ex)
                {
                    // Dispose only releases the object if it was never appended; the failure is
                    // recorded and the loop moves on to the next group.
                    mesh.Dispose();
                    res.Avisos.Add($"grupo {idx}: {ex.Message}");
                }
            }
            // A single commit covers every group, so groups that failed do not cancel those that
            // worked.
            tr.Commit();
        }
        return res;
    }

    private static readonly Array _transformacoes = Enum.GetValues(typeof(AutoTransform));
    private static readonly Tiling[] _repeticoes = { Tiling.Clamp, Tiling.Tile };

    /// <summary>Combinações testáveis = transformações × repetições, em ordem estável (ModoTextura é só um índice).</summary>
    public static int TotalModos => _transformacoes.Length * _repeticoes.Length;

    private static void Combinacao(int modo, out AutoTransform auto, out Tiling repeticao)
    {
        // A double modulo makes any integer, negative included, a valid index; e.g. with 8 modes,
        // -1 becomes 7.
        var m = ((modo % TotalModos) + TotalModos) % TotalModos;
        // Mode m is ordered by transformation first and then by tiling: m/2 chooses AutoTransform
        // and m%2 chooses Clamp or Tile.
        auto = (AutoTransform)_transformacoes.GetValue(m / _repeticoes.Length);
        repeticao = _repeticoes[m % _repeticoes.Length];
    }

    public static string DescricaoModo(int modo)
    {
        Combinacao(modo, out var a, out var r);
        return $"AutoTransform.{a} + Tiling.{r}";
    }

    /// <summary>Mapeador do modo em curso: projeção planar com a combinação de transformação/repetição do modo.</summary>
    private static Mapper Mapeador()
    {
        Combinacao(ModoTextura, out var auto, out var repeticao);
        // The same tiling is used on both axes.
        return new Mapper(Projection.Planar, repeticao, repeticao, auto, Matrix3d.Identity);
    }

    private static void CriarMaterial(Transaction tr, DBDictionary dic, string nome, string imagem)
    {
        // Replacing an existing entry keeps the dictionary from holding two objects under one key.
        if (dic.Contains(nome))
        {
            // Material com o mesmo nome: apagá-lo antes de recriar.
            var antigo = (Material)tr.GetObject(dic.GetAt(nome), OpenMode.ForWrite);
            antigo.Erase();
            dic.Remove(nome);
        }

        var mat = new Material { Name = nome };

        var tex = new ImageFileTexture { SourceFileName = imagem };
        var mapaDifusa = new MaterialMap(Source.File, imagem, tex, 1.0, Mapeador());

        mat.Diffuse = new MaterialDiffuseComponent(
            new MaterialColor(Method.Override, 1.0, new EntityColor(255, 255, 255)), mapaDifusa);

        // Leitura determinada pela textura, sem reflexo.
        mat.SelfIllumination = 1.0;
        mat.Reflectivity = 0.0;

        mat.TwoSided = true;
        // The material has to be in the dictionary before it is registered with the transaction,
        // so it has an owner.
        dic.SetAt(nome, mat);
        tr.AddNewlyCreatedDBObject(mat, true);
    }

    public static string AplicarSysvarsMalha()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The timing is recorded even if applying the variables throws.
        try { return AplicarSysvarsMalha_Medido(); }
        finally { Core.Cronometro.Add("ZWCAD: ajustar variáveis de malha + regen", sw.Elapsed.TotalMilliseconds, null); }
    }

    private static string AplicarSysvarsMalha_Medido()
    {
        var aplicadas = new List<string>();

        // VSMATERIALMODE: faz a malha usar o material atribuído em vez da cor/iluminação genérica.
        Definir("VSMATERIALMODE", 2, aplicadas);

        // Arestas da malha desligadas.
        Definir("VSEDGES", 0, aplicadas);
        Definir("VSFACECOLORMODE", 0, aplicadas);

        Definir("VSLIGHTINGQUALITY", 2, aplicadas);
        Definir("VSSHADOWS", 0, aplicadas);
        Definir("VSSILHEDGES", 0, aplicadas);
        Definir("VSOBSCUREDEDGES", 0, aplicadas);

        Definir("FACETRES", 10, aplicadas);
        Definir("DISPSILH", 0, aplicadas);

        // Regen para o efeito aparecer de imediato.
        try { VistaHelper.Regen(Application.DocumentManager.MdiActiveDocument?.Editor); } catch { }

        // The returned text lists only the variables the host accepted.
        return aplicadas.Count > 0 ? string.Join(", ", aplicadas) : "(nenhuma disponível nesta versão)";
    }

    /// <summary>Aplica as variáveis da malha e põe a viewport em shading, onde as cores e texturas
    /// dos SubDMesh aparecem.</summary>
    public static string PrepararViewport()
    {
        var msg = AplicarSysvarsMalha();
        var doc = Application.DocumentManager.MdiActiveDocument;
        // The commands are queued and run after this method returns, wireframe 2D first and then
        // Gouraud, so the return value cannot reflect their effect.
        doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
        doc.SendStringToExecute("._SHADEMODE\n_G\n", true, false, true);
        return msg;
    }

    private static void Definir(string variavel, short valor, List<string> aplicadas)
    {
        // A variable is listed only if setting it did not throw.
        try { Application.SetSystemVariable(variavel, valor); aplicadas.Add(variavel); }
        catch { /* variável não existe nesta versão do BricsCAD — ok, seguimos. */ }
    }

    public static void ForcarRenderizacao() => PrepararViewport();

    /// <summary>Reaplica o mapeamento do modo atual nos materiais já criados pela malha e prepara a viewport.
    /// Retorna quantos materiais foram atualizados.</summary>
    public static int ReaplicarMateriais(string prefixo = "GEOM_TEX")
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        int n = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
            foreach (DBDictionaryEntry e in dic)
            {
                // Matching is by prefix and ignores case, so any material whose name begins with
                // the prefix is remapped.
                if (!e.Key.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)) continue;
                var mat = (Material)tr.GetObject(e.Value, OpenMode.ForWrite);
                var caminho = mat.Diffuse.Map.SourceFileName;
                // Materials whose image file is missing keep their old mapping and are not
                // counted.
                if (string.IsNullOrEmpty(caminho) || !System.IO.File.Exists(caminho)) continue;
                var tex = new ImageFileTexture { SourceFileName = caminho };
                var mapa = new MaterialMap(Source.File, caminho, tex, 1.0, Mapeador());
                mat.Diffuse = new MaterialDiffuseComponent(
                    new MaterialColor(Method.Override, 1.0, new EntityColor(255, 255, 255)), mapa);
                n++;
            }
            tr.Commit();
        }
        // The viewport is refreshed after the commit so the new mappings show.
        PrepararViewport();
        return n;
    }
}
