using Autodesk.AutoCAD.ApplicationServices;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Malha;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using IoPath = System.IO.Path;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Insere os modelos 3D (.glb) como SubDMesh texturizada: coordenadas de
    /// textura por vértice, material com a imagem da textura e cor por vértice
    /// tirada da própria imagem.
    /// </summary>
    public static class MalhaTexturizada
    {
        /// <summary>Combinação de mapeamento de textura em uso.</summary>
        public static int ModoTextura;

        /// <summary>Inverter o V: o glTF usa origem no topo; o AutoCAD na base.</summary>
        public static bool InverterV = true;

        // ---- Mapeamento de textura -----------------------------------
        // Combinações de transformação automática e repetição do mapeador,
        // para escolher qual corrige a orientação.

        private static readonly Array _transformacoes = Enum.GetValues(typeof(AutoTransform));
        private static readonly Tiling[] _repeticoes = new[] { Tiling.Clamp, Tiling.Tile };

        /// <summary>Quantidade de combinações transformação+repetição.</summary>
        public static int TotalModos => _transformacoes.Length * _repeticoes.Length;

        private static void Combinacao(int modo, out AutoTransform auto, out Tiling repeticao)
        {
            // Double modulo maps any int, including negatives, into 0..TotalModos-1. For example,
            // with 2 tilings and a total of 8, modo -1 becomes 7, which is the last transform with
            // Tile.
            int n = ((modo % TotalModos) + TotalModos) % TotalModos;
            // Tiling varies fastest: even modes use Clamp and odd modes use Tile. The transform
            // advances every two modes.
            auto = (AutoTransform)_transformacoes.GetValue(n / _repeticoes.Length);
            repeticao = _repeticoes[n % _repeticoes.Length];
        }

        public static string DescricaoModo(int modo)
        {
            Combinacao(modo, out var auto, out var rep);
            return $"AutoTransform.{auto} + Tiling.{rep}";
        }

        private static Mapper Mapeador()
        {
            Combinacao(ModoTextura, out var auto, out var rep);
            return new Mapper(Projection.Planar, rep, rep, auto, Matrix3d.Identity);
        }

        private static void CriarMaterial(Transaction tr, DBDictionary dic,
                                          string nome, string imagem)
        {
            // Se o material já existe (nome reutilizado em revisões), remonta —
            // este é o meio de um material existente receber o mapeador direito.
            if (dic.Contains(nome))
            {
                ((Material)tr.GetObject(dic.GetAt(nome), OpenMode.ForWrite)).Erase();
                // The entry is removed from the dictionary as well as erased, so SetAt below can
                // reuse the same name.
                dic.Remove(nome);
            }

            var mat = new Material { Name = nome };
            var textura = new ImageFileTexture { SourceFileName = imagem };
            // The mapper is read from ModoTextura at creation time. Changing ModoTextura later
            // affects existing materials only through ReaplicarMateriais.
            var mapa = new MaterialMap(Source.File, imagem, textura, 1.0, Mapeador());
            // The diffuse colour is white with Override, so the texture map's colours are not
            // tinted.
            var cor = new EntityColor(255, 255, 255);
            mat.Diffuse = new MaterialDiffuseComponent(
                new MaterialColor(Method.Override, 1.0, cor), mapa);
            // SelfIllumination 1 and Reflectivity 0 make the shaded result independent of scene
            // lighting.
            mat.SelfIllumination = 1.0;   // resultado não depende de luz
            mat.Reflectivity = 0.0;
            mat.TwoSided = true;          // subdivisão pode inverter a normal
            dic.SetAt(nome, mat);
            tr.AddNewlyCreatedDBObject(mat, true);
        }

        /// <summary>Ajusta as variáveis de apresentação de malha no documento
        /// ativo e força o regen. Variáveis ausentes no produto ficam de fora
        /// da lista devolvida. O tempo gasto é registrado no cronômetro.</summary>
        public static string AplicarSysvarsMalha()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return AplicarSysvarsMalha_Medido(); }
            finally
            {
                GalmeRen.VelbeLia.Core.Cronometro.Add(
                    "ZWCAD: ajustar variáveis de malha + regen",
                    sw.Elapsed.TotalMilliseconds);
            }
        }

        private static string AplicarSysvarsMalha_Medido()
        {
            var aplicadas = new List<string>();

            // Material + sombreado: a textura dos glb vive no Diffuse Map do
            // Material.
            Definir("VSMATERIALMODE", 2, aplicadas); // material + sombreado

            // Só esconde as arestas do fio de malha quando as faces estão
            // ligadas — senão a malha inteira desaparece.
            object estiloFaces = null;
            try { estiloFaces = App.GetSystemVariable("VSFACESTYLE"); }
            catch { /* variável inexistente nesta versão */ }
            if (estiloFaces != null && Convert.ToInt32(estiloFaces) != 0)
            {
                Definir("VSEDGES", 0, aplicadas);            // sem fio de malha
            }
            Definir("VSFACECOLORMODE", 0, aplicadas);        // sem cor extra no sombreado

            // Qualidade de iluminação da viewport
            Definir("VSLIGHTINGQUALITY", 2, aplicadas);

            // Sem sombras projetadas.
            Definir("VSSHADOWS", 0, aplicadas);

            Definir("VSSILHEDGES", 0, aplicadas);            // sem silhueta de superfícies curvas
            Definir("VSOBSCUREDEDGES", 0, aplicadas);        // sem arestas ocultas
            Definir("FACETRES", 10, aplicadas);              // máxima suavização de superfícies

            Definir("DISPSILH", 0, aplicadas);               // sem linhas de silhueta

            // Forçar regen do documento ativo para refletir as variáveis acima.
            try
            {
                var doc = App.DocumentManager.MdiActiveDocument;
                doc?.Editor.Regen();
            }
            catch { /* sem documento ativo: pula */ }

            // This lists only the variables that were actually set. An empty list means every
            // SetSystemVariable call threw.
            return aplicadas.Count == 0
                ? "(nenhuma disponível nesta versão)"
                : string.Join(", ", aplicadas);
        }

        /// <summary>Ajusta as variáveis de malha e envia SHADEMODE à viewport
        /// ativa para exibir os materiais.</summary>
        public static string PrepararViewport()
        {
            var relatorio = AplicarSysvarsMalha();

            // Passa o sombreado por "2" e depois por "G" para que a viewport
            // exiba os materiais aplicados.
            var doc = App.DocumentManager.MdiActiveDocument;
            // Both commands are queued and run after this method returns, not before it. The
            // report therefore reflects the sysvars only, not the shade mode.
            doc.SendStringToExecute("._SHADEMODE\n_2\n", true, false, true);
            doc.SendStringToExecute("._SHADEMODE\n_G\n", true, false, true);

            return relatorio;
        }

        private static void Definir(string variavel, short valor, List<string> aplicadas)
        {
            try
            {
                // A failure for a variable the product lacks is swallowed, and that variable is
                // left out of the report.
                App.SetSystemVariable(variavel, valor);
                aplicadas.Add(variavel);
            }
            catch { /* variável inexistente nesta versão */ }
        }

        /// <summary>Atalho: ajusta as variáveis e aplica o sombreado na
        /// viewport.</summary>
        public static void ForcarRenderizacao() => PrepararViewport();

        /// <summary>Reaplica o mapa de textura com a projeção corrente a
        /// todos os materiais do documento cujo nome começa pelo prefixo
        /// e cuja imagem ainda existe.</summary>
        public static int ReaplicarMateriais(string prefixo = "GEOM_TEX")
        {
            var documento = App.DocumentManager.MdiActiveDocument;
            var db = documento.Database;
            int atualizados = 0;

            using (documento.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dic = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                // The dictionary is enumerated while entries are modified in place. No entries are
                // added or removed here.
                foreach (DBDictionaryEntry e in dic)
                {
                    if (!e.Key.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var mat = (Material)tr.GetObject(e.Value, OpenMode.ForWrite);
                    // The image path is taken from the existing diffuse map. Materials whose file
                    // has since disappeared are left untouched and are not counted.
                    string imagem = mat.Diffuse.Map.SourceFileName;
                    if (string.IsNullOrEmpty(imagem) || !File.Exists(imagem)) continue;

                    var textura = new ImageFileTexture { SourceFileName = imagem };
                    var mapa = new MaterialMap(Source.File, imagem, textura, 1.0, Mapeador());
                    var cor = new EntityColor(255, 255, 255);
                    mat.Diffuse = new MaterialDiffuseComponent(
                        new MaterialColor(Method.Override, 1.0, cor), mapa);
                    atualizados++;
                }
                tr.Commit();
            }

            // This runs after Commit and outside the document lock, so the viewport refresh sees
            // the updated materials.
            PrepararViewport();

            return atualizados;
        }

        public class Resultado
        {
            public int Grupos;
            public int Faces;
            public int Vertices;
            public int ComTextura;
            public int ComCorPorVertice;
            public List<string> Avisos = new List<string>();
        }

        /// <summary>
        /// Cor por vértice = cor da textura na coordenada UV real daquele
        /// vértice. A cor sai da imagem e independe de luz.
        /// </summary>
        private static EntityColor[] CoresDosVertices(GrupoMalha grupo, string imagem)
        {
            try
            {
                using (var bitmap = new Bitmap(imagem))
                {
                    int w = bitmap.Width, h = bitmap.Height;
                    var rect = new Rectangle(0, 0, w, h);
                    var bits = bitmap.LockBits(rect, ImageLockMode.ReadOnly,
                                               PixelFormat.Format32bppArgb);
                    byte[] pix;
                    try
                    {
                        // The buffer is sized with the absolute stride because Stride is negative
                        // for bottom-up bitmaps. The copy happens before UnlockBits, since Scan0
                        // is invalid after unlocking.
                        pix = new byte[Math.Abs(bits.Stride) * h];
                        Marshal.Copy(bits.Scan0, pix, 0, pix.Length);
                    }
                    finally { bitmap.UnlockBits(bits); }

                    int stride = Math.Abs(bits.Stride);
                    var cores = new EntityColor[grupo.TotalVertices];
                    for (int i = 0; i < cores.Length; i++)
                    {
                        double u = grupo.Uvs[i * 2];
                        double v = grupo.Uvs[i * 2 + 1];
                        // The flip must match the one applied to VertexTextureArray in Inserir, or
                        // the colours would come from the mirrored row.
                        if (InverterV) v = 1.0 - v;

                        // UVs outside 0..1 are clamped rather than wrapped, so tiled textures take
                        // the edge pixel. Scaling by w-1 keeps px within 0..w-1; u = 1.0 gives the
                        // last column.
                        int px = (int)(Clamp01(u) * (w - 1));
                        int py = (int)(Clamp01(v) * (h - 1));
                        // The row offset uses the absolute stride, so pixel data is read top-down.
                        // Each pixel takes 4 bytes because LockBits requested Format32bppArgb, so
                        // the byte order in memory is B, G, R, A.
                        int o = py * stride + px * 4;            // BGRA
                        // Alpha at o+3 is ignored. EntityColor takes red, green, blue, so the
                        // bytes are read in reverse.
                        cores[i] = new EntityColor(pix[o + 2], pix[o + 1], pix[o]);
                    }
                    return cores;
                }
            }
            catch { return null; }
        }

        private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public static Resultado Inserir(List<GrupoMalha> grupos,
                                        GeorefTransform georef,
                                        double offsetX, double offsetY,
                                        double offsetZ, string camada,
                                        string prefixoMaterial = "GEOM_TEX")
        {
            var documento = App.DocumentManager.MdiActiveDocument;
            var db = documento.Database;
            var res = new Resultado();

            using (documento.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                EntityFactory.GarantirCamada(tr, db, camada, null);
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var materiais = (DBDictionary)tr.GetObject(
                    db.MaterialDictionaryId, OpenMode.ForWrite);

                // The index counts only successfully inserted groups. Because of that, material
                // names stay consecutive, and the group number in an error message is the position
                // among the successful ones.
                int indiceMaterial = 0;
                foreach (var grupo in grupos)
                {
                    // Groups with no faces are skipped without a warning and do not consume a
                    // material index.
                    if (grupo.TotalFaces == 0) continue;

                    var sub = new SubDMesh();
                    try
                    {
                        var pts = new Point3dCollection();
                        for (int i = 0; i < grupo.TotalVertices; i++)
                        {
                            // The offset is added in world coordinates before the georeference
                            // transform, not in drawing coordinates.
                            double ex = grupo.Vertices[i * 3] + offsetX;
                            double ey = grupo.Vertices[i * 3 + 1] + offsetY;
                            double ez = grupo.Vertices[i * 3 + 2] + offsetZ;
                            var d = georef.MundoParaDesenho(ex, ey, ez);
                            pts.Add(new Point3d(d.Item1, d.Item2, d.Item3));
                        }

                        var faces = new Int32Collection();
                        for (int i = 0; i < grupo.TotalFaces; i++)
                        {
                            // Each face is written as a count followed by three indices, as
                            // SetSubDMesh expects for triangles. Passing 0 as the subdivision
                            // level keeps the original facets.
                            faces.Add(3);
                            faces.Add(grupo.Faces[i * 3]);
                            faces.Add(grupo.Faces[i * 3 + 1]);
                            faces.Add(grupo.Faces[i * 3 + 2]);
                        }

                        sub.SetSubDMesh(pts, faces, 0);
                        sub.Layer = camada;

                        // Coordenadas de textura reais do glb, por vértice.
                        if (grupo.Uvs != null)
                        {
                            var uvs = new Point3dCollection();
                            for (int i = 0; i < grupo.TotalVertices; i++)
                            {
                                double u = grupo.Uvs[i * 2];
                                double v = grupo.Uvs[i * 2 + 1];
                                // This is the same V flip used for vertex colours, so the texture
                                // and the colours line up.
                                if (InverterV) v = 1.0 - v;
                                uvs.Add(new Point3d(u, v, 0));
                            }
                            sub.VertexTextureArray = uvs;
                        }

                        // The mesh is added to the database before the material and vertex colours
                        // are set. A later exception still leaves it in model space, because
                        // Dispose on an object that is already in the database does not remove it.
                        ms.AppendEntity(sub);
                        tr.AddNewlyCreatedDBObject(sub, true);

                        if (!string.IsNullOrEmpty(grupo.Textura) && File.Exists(grupo.Textura))
                        {
                            // The name has the form prefix_NNNN, for example GEOM_TEX_0003.
                            // Inserting again skips names already in the dictionary, so materials
                            // used by earlier models are kept.
                            int sufixo = indiceMaterial;
                            while (materiais.Contains($"{prefixoMaterial}_{sufixo:0000}")) sufixo++;
                            string nomeMaterial = $"{prefixoMaterial}_{sufixo:0000}";
                            CriarMaterial(tr, materiais, nomeMaterial, grupo.Textura);
                            sub.Material = nomeMaterial;
                            res.ComTextura++;

                            if (grupo.Uvs != null)
                            {
                                var cores = CoresDosVertices(grupo, grupo.Textura);
                                if (cores != null)
                                {
                                    sub.VertexColorArray = cores;
                                    res.ComCorPorVertice++;
                                }
                            }
                        }
                        else if (grupo.Textura != null)
                        {
                            res.Avisos.Add("textura não encontrada: "
                                + IoPath.GetFileName(grupo.Textura));
                        }

                        res.Grupos++;
                        res.Faces += grupo.TotalFaces;
                        res.Vertices += grupo.TotalVertices;
                        indiceMaterial++;
                    }
                    catch (Exception ex)
                    {
                        sub.Dispose();
                        res.Avisos.Add($"grupo {indiceMaterial}: {ex.Message}");
                    }
                }
                // The commit runs even when some groups failed, so the successful groups are kept.
                tr.Commit();
            }
            return res;
        }
    }
}
