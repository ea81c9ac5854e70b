/*
 * Turns a 3D vegetation model into colour groups ready for a CAD drawing, and draws a catalogue
 * thumbnail from the result. Ler picks a reader by file extension: LerGltf parses GLB/glTF
 * directly and LerAssimp covers the other formats. Both fill a shared Carga of global vertex,
 * face, per-face mesh and UV lists, plus callbacks that fetch textures and diffuse colours by
 * material index. Ler then either groups faces by their stored material colours or simplifies
 * large meshes, paints each face by material class, shades it and quantizes with MedianCut.
 * Miniatura reads only the resulting Modelo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Assimp;
using Assimp.Unmanaged;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Conversor de modelos 3D de VEGETAÇÃO: lê OBJ/FBX (Assimp) ou GLB/glTF,
    /// simplifica malhas grandes, pinta cada face pela categoria do material
    /// (folha em gradiente de verde, casca misturada ao marrom, flores pela
    /// cor do nome), reduz a uma paleta e gera a miniatura do catálogo.
    /// </summary>
    public static class ConversorVegetacao
    {
        // ----------------------------------------------------------------
        // Leitura
        // ----------------------------------------------------------------
        public const int MaxFacesSemSimplificar = 150000;
        /// <summary>
        /// Meshes above MaxFacesSemSimplificar faces go through Simplificar, which aims for about
        /// FacesAlvo faces; at or below the limit the mesh is kept as loaded.
        /// </summary>
        public const int FacesAlvo = 60000;

        /// <summary>
        /// Tokens are matched as substrings of the lowercased material name, so a short token such
        /// as "ast" or "gram" also matches inside longer words.
        /// </summary>
        private static readonly string[] LEAF = { "leaf","blatt","foglia","feuille","hoja","folha","foliage",
            "needle","nadel","leaves","laub","grass","capim","gram" };
        /// <summary>
        /// Checked only after LEAF fails, so a name holding both a leaf token and a bark token is
        /// classed as leaf.
        /// </summary>
        private static readonly string[] BARK = { "bark","rinde","wood","holz","trunk","stamm","branch","ast",
            "stem","corteza","casca","tronco","madera","madeira","twig","borke" };

        // Cores por nome de material (flores, frutos, cogumelos...): vêm
        // quase puras da escala de desenho.
        private static readonly Dictionary<string, int[]> CORES =
            new Dictionary<string, int[]>
        {
            { "red",    new[] { 198, 58, 54 } },   { "yellow", new[] { 238, 190, 60 } },
            { "purple", new[] { 150, 90, 178 } },  { "orange", new[] { 232, 132, 48 } },
            { "blue",   new[] { 70, 110, 196 } },  { "white",  new[] { 236, 236, 236 } },
            { "pink",   new[] { 230, 132, 170 } }, { "green",  new[] { 74, 120, 52 } },
            { "brown",  new[] { 120, 84, 54 } },
        };
        /// <summary>
        /// Leaf faces blend linearly from LEAF_LOW at the model base to LEAF_HI at its top.
        /// </summary>
        private static readonly int[] LEAF_LOW = { 54, 86, 40 };
        private static readonly int[] LEAF_HI = { 104, 150, 70 };
        /// <summary>
        /// Bark colour: mixed half and half with the sampled texture, or used alone when there is
        /// no texture.
        /// </summary>
        private static readonly int[] BROWN = { 104, 74, 50 };

        /// <summary>
        /// Painting class of a face, chosen from its mesh/material name by Classificar.
        /// </summary>
        private enum Classe { Folha, Casca, Cor, Desconhecido }

        /// <summary>
        /// Tests in a fixed order: leaf, then bark, then colour words. For example "Bark_Leaf"
        /// becomes Folha, and "color_03" or "Flower_Petal" becomes Cor. A null name is treated as
        /// empty and ends up Desconhecido.
        /// </summary>
        private static Classe Classificar(string nome)
        {
            var n = (nome ?? "").ToLowerInvariant();
            if (LEAF.Any(t => n.Contains(t)))
                return Classe.Folha;
            if (BARK.Any(t => n.Contains(t)))
                return Classe.Casca;
            // "color" counts only as a prefix, while the flower words may appear anywhere in the
            // name.
            if (n.StartsWith("color") || n.Contains("flower") || n.Contains("petal")
                || n.Contains("bloom") || n.Contains("flor"))
                return Classe.Cor;
            return Classe.Desconhecido;
        }

        /// <summary>
        /// Returns the RGB of the first CORES key found in the lowercased name, or null. The
        /// returned array is the one held in CORES, so callers clone it before changing it.
        /// </summary>
        private static int[] CorPorNome(string nome)
        {
            var n = (nome ?? "").ToLowerInvariant();
            foreach (var c in CORES)
                if (n.Contains(c.Key))
                    return c.Value;
            return null;
        }

        /// <summary>
        /// Treats very light texels as background, e.g. (200,200,190) is background and
        /// (200,150,190) is not. Ler swaps such samples for a fixed colour so white texture areas
        /// do not paint faces white.
        /// </summary>
        private static bool EhFundo(int r, int g, int b)
        {
            return r > 175 && g > 175 && b > 160;
        }


        /// <summary>
        /// One colour of the output: V holds its own copy of the vertices, F holds triangles
        /// indexing into V, and R/G/B is the single fill colour of every face.
        /// </summary>
        public class Grupo
        {
            public int R, G, B;
            public List<double[]> V = new List<double[]>();
            public List<int[]> F = new List<int[]>();
        }

        /// <summary>
        /// Result of Ler: colour groups plus the model height measured after the base is moved to Z
        /// = 0. Faces is the count kept and FacesOriginais the count read.
        /// </summary>
        public class Modelo
        {
            public List<Grupo> Grupos = new List<Grupo>();
            public double AlturaModelo;
            public int Faces, FacesOriginais;
            public bool CoresFinais;     // o modelo já traz as cores finais
            public string QualidadeCad;  // qualidade informada no arquivo

            // sugestões pelo nome do arquivo e dos materiais
            public string CategoriaSugerida = "arvore";
            /// <summary>
            /// Defaults only; Ler always overwrites the category and size through Sugerir on both
            /// of its return paths.
            /// </summary>
            public double PorteSugerido = 6;
            public char EixoUp = 'Y';
        }

        /// <summary>
        /// Loader output shared by both readers. Faces, FaceMesh and UvPorFace are parallel and
        /// indexed by face; MeshMat and MeshNome are indexed by the mesh id that FaceMesh stores;
        /// face indices point into the global V list.
        /// </summary>
        private class Carga : IDisposable
        {
            public List<double[]> V = new List<double[]>();
            public List<int[]> Faces = new List<int[]>();
            public List<int> FaceMesh = new List<int>();
            public List<int> MeshMat = new List<int>();
            public List<string> MeshNome = new List<string>();
            public List<double[]> UvPorFace = new List<double[]>();   // (u,v) médio da face ou null
            public Func<int, Bitmap> TexturaDe = _ => null;   // (índice de material) → textura difusa ou null
            public Func<int, int[]> CorDifusaDe = i => null;
            public bool CoresFinais;                   // o modelo já traz as cores finais
            public string QualidadeCad;                // qualidade informada no arquivo
            public Action Liberar;                     // descarta o contexto nativo (assimp)
            /// <summary>
            /// Exceptions from releasing the native context are swallowed, so disposal never
            /// throws.
            /// </summary>
            public void Dispose() { try { Liberar?.Invoke(); } catch { } }
        }

        /// <summary>
        /// Loads and colours a model. The texture and colour callbacks of the Carga are used only
        /// inside the using block, before Dispose releases the Assimp context they read from. The
        /// order is: load, optional simplification, base centring, per-face colour, shading,
        /// palette reduction, then one group per palette entry.
        /// </summary>
        public static Modelo Ler(string caminho, char eixoUp = 'Y')
        {
            Modelo mod = new Modelo { EixoUp = eixoUp };
            string ext = (Path.GetExtension(caminho) ?? "").ToLowerInvariant();

            // ".glb" and ".gltf" go to the built-in glTF reader; every other extension, including
            // an empty one, goes to Assimp.
            using (Carga carga = ext == ".glb" || ext == ".gltf"
                      ? LerGltf(caminho, eixoUp) : LerAssimp(caminho, eixoUp))
            {
                var V = carga.V; var faces = carga.Faces;
                var faceMesh = carga.FaceMesh; var meshMat = carga.MeshMat;
                var meshNome = carga.MeshNome;
                var uvPorFace = carga.UvPorFace;
                // With no faces the bounding-box Min/Max calls below would fail on empty lists, so
                // the load is rejected here with a readable message.
                if (faces.Count == 0)
                    throw new Exception("O arquivo não trouxe faces trianguláveis.");

                // Recorded before simplification so the caller can compare the input size with
                // mod.Faces.
                mod.FacesOriginais = faces.Count;
                mod.QualidadeCad = carga.QualidadeCad;

                // cores já prontas: agrupa pela cor do material, sem pintura
                if (carga.CoresFinais && faces.Count <= MaxFacesSemSimplificar)
                    return LerCoresFinais(caminho, carga, mod);

                // 2) simplificação por agrupamento de vértices (uma passada,
                //    hashing — nada de decimação iterativa de meio milhão de faces)
                if (faces.Count > MaxFacesSemSimplificar)
                    Simplificar(ref V, ref faces, ref faceMesh, ref uvPorFace, FacesAlvo);

                // 3) centraliza na base
                double minX = V.Min(p => p[0]), maxX = V.Max(p => p[0]);
                double minY = V.Min(p => p[1]), maxY = V.Max(p => p[1]);
                double minZ = V.Min(p => p[2]), maxZ = V.Max(p => p[2]);
                // X and Y are centred on the middle of the bounding box, while Z is shifted so the
                // lowest point sits at 0. This is what makes the model stand on its base. The
                // vertex arrays are changed in place.
                double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
                foreach (double[] p in V)
                {
                    p[0] -= cx;
                    p[1] -= cy;
                    p[2] -= minZ;
                }
                double altura = maxZ - minZ;
                // A flat model (height 0) reports height 1, so later scaling by AlturaModelo never
                // divides by zero.
                mod.AlturaModelo = altura > 1e-9 ? altura : 1;

                // 4) pintura
                Dictionary<int, Bitmap> texCache = new Dictionary<int, Bitmap>();
                // Fetches each material's texture at most once; a failed load is cached as null so
                // it is not retried. Every cached bitmap is disposed after painting.
                Bitmap TexDe(int matIdx)
                {
                    Bitmap t;
                    if (texCache.TryGetValue(matIdx, out t)) return t;
                    try { t = carga.TexturaDe(matIdx); }
                    catch { t = null; }
                    texCache[matIdx] = t;
                    return t;
                }

                // A fixed seed gives the same ±10% colour variation each time the same file is
                // converted.
                Random rnd = new Random(3);
                int[][] cores = new int[faces.Count][];
                for (var i = 0; i < faces.Count; i++)
                {
                    int[] f = faces[i];
                    int mi = faceMesh[i];
                    string nome = meshNome[mi];
                    Classe classe = Classificar(nome);

                    // gradiente vertical nas FOLHAS: mais escuro embaixo,
                    // mais claro em cima.
                    double zRel = (V[f[0]][2] + V[f[1]][2] + V[f[2]][2]) / 3.0
                                / Math.Max(altura, 1e-9);
                    int[] cor;
                    if (classe == Classe.Folha)
                    {
                        // The face centroid height is clamped to 0..1. For example zRel = 0.5
                        // gives (79,118,55), halfway between LEAF_LOW and LEAF_HI.
                        double t = Math.Max(0, Math.Min(1, zRel));
                        cor = new[] {
                            (int)(LEAF_LOW[0] * (1 - t) + LEAF_HI[0] * t),
                            (int)(LEAF_LOW[1] * (1 - t) + LEAF_HI[1] * t),
                            (int)(LEAF_LOW[2] * (1 - t) + LEAF_HI[2] * t)
                        };
                    }
                    else if (classe == Classe.Casca)
                    {
                        // Samples the texture at the face's mean UV. Example: texel (60,50,40)
                        // gives ((60+104)/2,(50+74)/2,(40+50)/2) = (82,62,45).
                        int[] a = Amostrar(TexDe(meshMat[mi]), uvPorFace[i]);
                        cor = a != null
                            ? new[] { (a[0] + BROWN[0]) / 2, (a[1] + BROWN[1]) / 2, (a[2] + BROWN[2]) / 2 }
                            : (int[])BROWN.Clone();
                    }
                    else if (classe == Classe.Cor)
                    {
                        // A colour word in the name wins over the texture.
                        cor = CorPorNome(nome);
                        if (cor == null)
                        {
                            // material colorido sem cor no nome: a textura manda
                            int[] a = Amostrar(TexDe(meshMat[mi]), uvPorFace[i]);
                            // Order of fallbacks: texture sample, then the material's diffuse
                            // colour, then a fixed orange; a near-white texel is replaced by the
                            // same orange.
                            if (a != null && EhFundo(a[0], a[1], a[2]))
                                a = new[] { 210, 120, 60 };
                            cor = a ?? CorDifuso(carga, meshMat[mi], new[] { 210, 120, 60 });
                        }
                        else cor = (int[])cor.Clone();
                    }
                    else
                    {
                        // desconhecido: textura, depois cor difusa, depois verde.
                        int[] a = Amostrar(TexDe(meshMat[mi]), uvPorFace[i]);
                        // Same chain as for coloured materials, but the final fallback is the
                        // green of CORES["green"].
                        if (a != null && EhFundo(a[0], a[1], a[2]))
                            a = new[] { 74, 120, 52 };
                        cor = a ?? CorDifuso(carga, meshMat[mi], new[] { 74, 120, 52 });
                    }

                    // Scales each channel by a random 0.90 to 1.10 factor, so faces of one
                    // material do not all fall into one palette entry; Clamp keeps values in
                    // 0..255.
                    double var = 0.90 + 0.20 * rnd.NextDouble();
                    cores[i] = new[] {
                        Clamp((int)(cor[0] * var)),
                        Clamp((int)(cor[1] * var)),
                        Clamp((int)(cor[2] * var)) };
                }
                // Textures are no longer needed once every face has a colour; the cache may hold
                // nulls, hence the null-conditional call.
                foreach (Bitmap t in texCache.Values)
                    t?.Dispose();
                // sombreamento pela normal (luz alta) — dá volume; sombra ~40%.
                double[] LUZ = { 0.4, 0.32, 0.86 };
                // Lambert-style shading with an almost unit light vector pointing mostly up.
                for (var i = 0; i < faces.Count; i++)
                {
                    double[] a = V[faces[i][0]], b = V[faces[i][1]], c = V[faces[i][2]];
                    double[] nrm = Cross(Sub(b, a), Sub(c, a));
                    double nm = Math.Sqrt(nrm[0] * nrm[0] + nrm[1] * nrm[1] + nrm[2] * nrm[2]);
                    if (nm < 1e-12) nm = 1;
                    // The absolute value lights both sides of a face equally, because winding
                    // order is not reliable in these models. A degenerate face, with a zero
                    // normal, gets dot 0.
                    double dot = Math.Abs((nrm[0] * LUZ[0] + nrm[1] * LUZ[1] + nrm[2] * LUZ[2]) / nm);
                    // Maps dot 0..1 to a factor of 0.6..1.0. A horizontal face has normal (0,0,1),
                    // giving dot 0.86 and shade about 0.944.
                    double shade = 0.6 + 0.4 * Math.Max(0, Math.Min(1, dot));
                    cores[i] = new[] {
                        Clamp((int)(cores[i][0] * shade)),
                        Clamp((int)(cores[i][1] * shade)),
                        Clamp((int)(cores[i][2] * shade)) };
                }
                int[] lab;
                int[][] pal;
                // Reduces the shaded per-face colours to at most 28 palette entries; lab[i] is the
                // palette index of face i.
                MedianCut(cores, 28, out lab, out pal);

                // 5) grupos por COR da paleta (mesmo material = várias cores)
                Dictionary<int, Grupo> grupos = new Dictionary<int, Grupo>();
                Dictionary<int, Dictionary<int, int>> indices =
                    new Dictionary<int, Dictionary<int, int>>();
                // Builds one Grupo per palette index used. The per-group map gives each global
                // vertex one local copy per group, so a vertex shared by faces of two colours is
                // stored in both groups.
                for (var fi = 0; fi < faces.Count; fi++)
                {
                    int c = lab[fi];
                    Grupo g;
                    if (!grupos.TryGetValue(c, out g))
                    {
                        g = new Grupo { R = pal[c][0], G = pal[c][1], B = pal[c][2] };
                        grupos[c] = g;
                        indices[c] = new Dictionary<int, int>();
                    }
                    Dictionary<int, int> mapa = indices[c];
                    int[] novaF = new int[3];
                    for (var k = 0; k < 3; k++)
                    {
                        int vi = faces[fi][k];
                        int li;
                        if (!mapa.TryGetValue(vi, out li))
                        {
                            li = g.V.Count;
                            mapa[vi] = li;
                            g.V.Add(new[] { V[vi][0], V[vi][1], V[vi][2] });
                        }
                        novaF[k] = li;
                    }
                    g.F.Add(novaF);
                }
                // Faces are not checked for degeneracy here, and mod.Faces counts every face
                // passed to the groups.
                mod.Grupos = grupos.Values.ToList();
                mod.Faces = faces.Count;

                // Material names are passed so words such as "palm" inside them also steer the
                // suggestion.
                Sugerir(caminho, meshNome, mod);
                return mod;
            }

            // Reads one texel at the face's mean UV; returns null when there is no texture or no
            // UV, which sends callers to their next fallback.
            int[] Amostrar(Bitmap tex, double[] uv)
            {
                if (tex == null || uv == null)
                    return null;
                double su = uv[0], sv = uv[1];
                // Keeps only the fractional part, so tiled UVs such as 2.25 sample like 0.25, and
                // -0.25 samples like 0.75.
                double fu = su - Math.Floor(su), fv = sv - Math.Floor(sv);
                int px = Math.Max(0, Math.Min(tex.Width - 1, (int)(fu * (tex.Width - 1))));
                // V is flipped because bitmap row 0 is the top. Clamping guards the edges; for
                // example fv = 0 on a 512-pixel-high texture gives row 511.
                int py = Math.Max(0, Math.Min(tex.Height - 1, (int)((1 - fv) * (tex.Height - 1))));
                Color c = tex.GetPixel(px, py);
                return new int[] { c.R, c.G, c.B };
            }
        }

        // ---- modelo já com as cores finais -------------------------------
        // Sem texturas/UVs: centraliza na base e agrupa as faces pela própria
        // cor difusa do material.
        private static Modelo LerCoresFinais(string caminho, Carga carga,
                                             Modelo mod)
        {
            // Works on the Carga lists in place: no simplification, no texture sampling, no
            // shading and no palette. Each distinct material colour becomes one group.
            var V = carga.V;
            var faces = carga.Faces;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (double[] v in V)
            {
                if (v[0] < minX) minX = v[0];
                if (v[0] > maxX) maxX = v[0];
                if (v[1] < minY) minY = v[1];
                if (v[1] > maxY) maxY = v[1];
                if (v[2] < minZ) minZ = v[2];
                if (v[2] > maxZ) maxZ = v[2];
            }
            // Same base centring as in Ler: X/Y at the box middle and the lowest Z at 0.
            double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
            foreach (double[] v in V) { v[0] -= cx; v[1] -= cy; v[2] -= minZ; }
            double altura = maxZ - minZ;
            mod.AlturaModelo = altura > 1e-9 ? altura : 1;
            // Marks the model so callers can tell its colours came straight from the materials.
            mod.CoresFinais = true;

            // cor por material
            Dictionary<int, int[]> coresMat = new Dictionary<int, int[]>();
            Dictionary<int, Grupo> grupos = new Dictionary<int, Grupo>();
            Dictionary<int, Dictionary<int, int>> indices =
                new Dictionary<int, Dictionary<int, int>>();
            List<Grupo> ordem = new List<Grupo>();
            for (var fi = 0; fi < faces.Count; fi++)
            {
                // Colour is looked up per material once and cached; materials without a diffuse
                // colour fall back to green.
                int mi = carga.MeshMat[carga.FaceMesh[fi]];
                int[] c;
                if (!coresMat.TryGetValue(mi, out c))
                    coresMat[mi] = c = CorDifuso(carga, mi, new[] { 74, 120, 52 });
                // Packs the clamped RGB into one 24-bit key, e.g. (74,120,52) becomes 0x4A7834.
                // Materials with equal colours therefore share one group, and the groups keep the
                // order in which their colours first appear.
                int chave = (Clamp(c[0]) << 16) | (Clamp(c[1]) << 8) | Clamp(c[2]);
                Grupo g;
                if (!grupos.TryGetValue(chave, out g))
                {
                    g = new Grupo { R = Clamp(c[0]), G = Clamp(c[1]), B = Clamp(c[2]) };
                    grupos[chave] = g;
                    indices[chave] = new Dictionary<int, int>();
                    ordem.Add(g);
                }
                Dictionary<int, int> mapa = indices[chave];
                int[] nova = new int[3];
                for (var k = 0; k < 3; k++)
                {
                    int vi = faces[fi][k];
                    int li;
                    if (!mapa.TryGetValue(vi, out li))
                    {
                        li = g.V.Count;
                        mapa[vi] = li;
                        g.V.Add(new[] { V[vi][0], V[vi][1], V[vi][2] });
                    }
                    nova[k] = li;
                }
                // descarta faces degeneradas
                if (nova[0] != nova[1] && nova[1] != nova[2] && nova[0] != nova[2])
                    g.F.Add(nova);
            }
            mod.Grupos = ordem;
            // Counted from the groups because degenerate faces were dropped, so this can be lower
            // than FacesOriginais.
            mod.Faces = ordem.Sum(g => g.F.Count);   // o que tiver sobrado

            Sugerir(caminho, carga.MeshNome, mod);
            return mod;
        }

        // ----------------------------------------------------------------
        // Simplificação por agrupamento de vértices (clustering): tudo o que
        // cai no mesmo cubo vira um vértice só, as faces que ficaram com
        // vértices iguais ou repetidas morrem. O tamanho do cubo é ajustado
        // em até seis tentativas para chegar perto do alvo de faces.
        // ----------------------------------------------------------------
        private static void Simplificar(
            ref List<double[]> V, ref List<int[]> faces,
            ref List<int> faceMesh, ref List<double[]> uvPorFace, int alvo)
        {
            // Bounding box of the input; its minimum corner anchors the grid cells in Agrupar.
            double minX = double.MaxValue, minY = double.MaxValue,
                   minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue,
                   maxZ = double.MinValue;
            foreach (double[] p in V)
            {
                if (p[0] < minX) minX = p[0];
                if (p[0] > maxX) maxX = p[0];
                if (p[1] < minY) minY = p[1];
                if (p[1] > maxY) maxY = p[1];
                if (p[2] < minZ) minZ = p[2];
                if (p[2] > maxZ) maxZ = p[2];
            }
            double diag = Math.Sqrt((maxX - minX) * (maxX - minX) +
                                    (maxY - minY) * (maxY - minY) +
                                    (maxZ - minZ) * (maxZ - minZ));
            // Every vertex at one point: there is nothing to cluster, and the mesh is left
            // unchanged.
            if (diag <= 0)
                return;

            // Starting cell size of about diag/220 for a target of 60000 faces, since
            // sqrt(60000)·0.9 ≈ 220; targets below about 80 use diag/8.
            double s = diag / Math.Max(8, Math.Sqrt(alvo) * 0.90);
            List<double[]> nV = null;
            List<int[]> nF = null;
            List<int> nM = null;
            List<double[]> nU = null;
            // Stops early once the face count lands within 70% to 140% of the target; after six
            // tries the last result is kept, even when it is still outside that band.
            for (var tent = 0; tent < 6; tent++)
            {
                Agrupar(V, faces, faceMesh, uvPorFace, s,
                        minX, minY, minZ,
                        out nV, out nF, out nM, out nU);
                double razao = (double)nF.Count / alvo;
                if (razao > 0.7 && razao < 1.4)
                    break;
                // The face count falls roughly with the square of the cell size, so the size is
                // scaled by the square root of the ratio, clamped to 0.5x..2x per step. For
                // example 120000 faces for a target of 60000 give a ratio of 2 and grow the cell
                // by about 1.41.
                s *= Math.Sqrt(Math.Max(0.25, Math.Min(4, razao)));
            }
            // Swaps in the new lists through the ref parameters, so the caller's vertex, face,
            // mesh and UV lists stay parallel.
            V = nV; faces = nF; faceMesh = nM; uvPorFace = nU;
        }

        /// <summary>
        /// One clustering pass at cell size s. Every vertex maps to its cell's vertex, placed at
        /// the mean of the vertices in that cell. Faces keep their mesh id and mean UV.
        /// </summary>
        private static void Agrupar(
            List<double[]> V, List<int[]> faces, List<int> faceMesh,
            List<double[]> uvPorFace, double s, double minX, double minY,
            double minZ, out List<double[]> nV, out List<int[]> nF,
            out List<int> nM, out List<double[]> nU)
        {
            Dictionary<long, int> celulas = new Dictionary<long, int>();
            List<double[]> somas = new List<double[]>();
            // mapa[i] is the new vertex index of old vertex i.
            int[] mapa = new int[V.Count];
            for (var i = 0; i < V.Count; i++)
            {
                double[] p = V[i];
                // Integer cell coordinates counted from the bounding-box minimum, so they are
                // never negative.
                long ix = (long)Math.Floor((p[0] - minX) / s);
                long iy = (long)Math.Floor((p[1] - minY) / s);
                long iz = (long)Math.Floor((p[2] - minZ) / s);
                // Mixes the three cell coordinates into one long key used as the dictionary key.
                // Vertices whose keys are equal are merged.
                long chave = (ix * 73856093L) ^ (iy * 19349663L) ^
                             (iz * 83492791L) ^ (ix << 40) ^ (iy << 20) ^ iz;
                int novo;
                if (!celulas.TryGetValue(chave, out novo))
                {
                    novo = somas.Count;
                    celulas[chave] = novo;
                    somas.Add(new double[] { 0, 0, 0, 0 });
                }
                double[] soma = somas[novo];
                soma[0] += p[0];
                soma[1] += p[1];
                soma[2] += p[2];
                soma[3] += 1;
                mapa[i] = novo;
            }

            // soma[3] counts the vertices in the cell, so every centroid divides by at least 1.
            nV = new List<double[]>(somas.Count);
            foreach (double[] soma in somas)
                nV.Add(new[] { soma[0] / soma[3], soma[1] / soma[3],
                               soma[2] / soma[3] });

            nF = new List<int[]>();
            nM = new List<int>();
            nU = new List<double[]>();
            HashSet<long> vistos = new HashSet<long>();
            for (var i = 0; i < faces.Count; i++)
            {
                int x = mapa[faces[i][0]];
                int y = mapa[faces[i][1]];
                int z = mapa[faces[i][2]];
                // A triangle that lost a corner to the merge has collapsed and is dropped.
                if (x == y || y == z || x == z)
                    continue;

                // Sorting the three indices makes the key independent of corner order, so a
                // triangle and its reversed copy count as the same face.
                int min = Math.Min(x, Math.Min(y, z));
                int max = Math.Max(x, Math.Max(y, z));
                int mid = x + y + z - min - max;
                // Each index gets its own 21-bit field, which keeps the key unique while indices
                // stay below 2^21.
                long chaveFace = ((long)min << 42) ^ ((long)mid << 21) ^ max;
                if (!vistos.Add(chaveFace))
                    continue;                       // triângulo repetido

                nF.Add(new[] { x, y, z });
                nM.Add(faceMesh[i]);
                // The first surviving copy keeps its original winding and its own mesh and UV
                // entries.
                nU.Add(uvPorFace[i]);
            }
        }

        // cor difusa do material; na falta dela, a cor de reserva.
        private static int[] CorDifuso(Carga c, int matIdx, int[] fallback)
        {
            // Exceptions from the material callback, such as an out-of-range index, are swallowed
            // and lead to the fallback.
            try
            {
                // A clone is returned, so callers may change it without touching any cached array.
                int[] cor = c.CorDifusaDe(matIdx);
                if (cor != null)
                    return (int[])cor.Clone();
            }
            catch { }
            return (int[])fallback.Clone();
        }

        // ----------------------------------------------------------------
        // Leitura via Assimp.NET: OBJ, FBX, 3DS…
        // texturas embutidas ("*n") ou em arquivo ao lado do modelo.
        // ----------------------------------------------------------------
        private static Carga LerAssimp(string caminho, char eixoUp)
        {
            // The context owns native memory. It is disposed here on an import failure; otherwise
            // Carga.Liberar disposes it later.
            AssimpContext ctx = new AssimpContext();
            Scene cena;
            try
            {
                // Triangulate turns polygons into triangles, JoinIdenticalVertices shares
                // duplicate vertices, and PreTransformVertices bakes node transforms into the
                // vertices, so no hierarchy walk is needed.
                cena = ctx.ImportFile(caminho,
                    PostProcessSteps.Triangulate |
                    PostProcessSteps.JoinIdenticalVertices |
                    PostProcessSteps.PreTransformVertices);
            }
            catch (Exception ex)
            {
                ctx.Dispose();
                // Adds the loaded Assimp version and DLL path to the import error message.
                throw new Exception(ex.Message + " (" + InfoAssimp() + ")");
            }
            Carga c = new Carga();
            // The lambdas set below capture cena; they remain usable only until this Carga is
            // disposed.
            c.Liberar = () => ctx.Dispose();   // solta o contexto nativo no Dispose da carga

            // Running total of vertices from earlier meshes, added to each local index to make it
            // global. For example, the second mesh after a 100-vertex mesh maps its vertex 0 to
            // 100.
            int offset = 0;
            foreach (Mesh malha in cena.Meshes)
            {
                int meshIdx = c.MeshMat.Count;
                c.MeshMat.Add(malha.MaterialIndex);
                // An out-of-range material index gives an empty name, which classifies as
                // Desconhecido.
                var mat = malha.MaterialIndex >= 0
                    && malha.MaterialIndex < cena.MaterialCount
                        ? cena.Materials[malha.MaterialIndex] : null;
                c.MeshNome.Add(mat != null ? mat.Name : "");

                // Only the first UV channel is used.
                bool temUV = malha.HasTextureCoords(0);
                var uv = temUV ? malha.TextureCoordinateChannels[0] : null;

                foreach (var v in malha.Vertices)
                    c.V.Add(Mapear(v.X, v.Y, v.Z, eixoUp));

                foreach (Face fc in malha.Faces)
                {
                    // Point and line primitives are skipped; only triangles become faces.
                    if (fc.IndexCount != 3)
                        continue;
                    c.Faces.Add(new[] { fc.Indices[0] + offset,
                                        fc.Indices[1] + offset,
                                        fc.Indices[2] + offset });
                    c.FaceMesh.Add(meshIdx);
                    if (temUV)
                    {
                        var a = uv[fc.Indices[0]];
                        var b = uv[fc.Indices[1]];
                        var cc = uv[fc.Indices[2]];
                        // Stores the mean UV of the three corners, later sampled by Amostrar.
                        c.UvPorFace.Add(new[] { (a.X + b.X + cc.X) / 3.0,
                                                (a.Y + b.Y + cc.Y) / 3.0 });
                    }
                    else c.UvPorFace.Add(null);
                }
                // Advances by every vertex of the mesh, including vertices used only by skipped
                // faces, so later indices stay aligned with c.V.
                offset += malha.VertexCount;
            }
            // Resolves a material's diffuse texture. Exceptions thrown here are caught by TexDe in
            // Ler.
            c.TexturaDe = matIdx =>
            {
                var mat = cena.Materials[matIdx];
                if (mat == null || !mat.HasTextureDiffuse)
                    return null;
                string nomeTex = mat.TextureDiffuse.FilePath ?? "";
                int idImbutido;
                string arq;
                // A path written as "*n" refers to texture n embedded in the scene; only its
                // compressed image data is decoded.
                if (nomeTex.StartsWith("*") && cena.HasTextures &&
                    int.TryParse(nomeTex.Substring(1), out idImbutido) &&
                    idImbutido >= 0 && idImbutido < cena.TextureCount)
                {
                    EmbeddedTexture et = cena.Textures[idImbutido];
                    if (!et.HasCompressedData)
                        return null;
                    // The bitmap is copied so the stream can close while the returned image stays
                    // usable.
                    using (MemoryStream ms = new MemoryStream(et.CompressedData))
                    using (Bitmap b = new Bitmap(ms))
                        return new Bitmap(b);
                }
                if (string.IsNullOrWhiteSpace(nomeTex))
                    return null;
                // Tries the stored relative path next to the model first, then only its file name
                // in the model's folder.
                arq = Path.Combine(Path.GetDirectoryName(caminho) ?? "", nomeTex);
                if (!File.Exists(arq))
                    arq = Path.Combine(Path.GetDirectoryName(caminho) ?? "",
                                        Path.GetFileName(nomeTex));
                if (!File.Exists(arq))
                    return null;
                using (Bitmap b = new Bitmap(arq))
                    return new Bitmap(b);
            };
            // Converts Assimp's 0..1 diffuse colour to 0..255, clamping any out-of-range value.
            c.CorDifusaDe = matIdx =>
            {
                var mat = cena.Materials[matIdx];
                if (mat == null || !mat.HasColorDiffuse)
                    return null;
                Color4D cd = mat.ColorDiffuse;
                return new[] { Clamp((int)(cd.R * 255f)),
                               Clamp((int)(cd.G * 255f)),
                               Clamp((int)(cd.B * 255f)) };
            };
            return c;
        }

        // ----------------------------------------------------------------
        public static string InfoAssimp()
        {
            // Never throws: any failure is returned as text, because this string is appended to
            // error messages.
            try
            {
                var lib = AssimpLibrary.Instance;
                string v = lib.GetVersionMajor() + "." + lib.GetVersionMinor()
                         + "." + lib.GetVersionRevision();
                string caminho = "";
                try
                {
                    // Finds the loaded native DLL to report where it came from; if the module list
                    // cannot be read, the path is left out.
                    foreach (System.Diagnostics.ProcessModule m
                             in System.Diagnostics.Process.GetCurrentProcess().Modules)
                    {
                        if (string.Equals(m.ModuleName, "assimp.dll",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            caminho = m.FileName;
                            break;
                        }
                    }
                }
                catch { }
                return "assimp " + v + (caminho != "" ? " em " + caminho : "");
            }
            catch (Exception ex)
            {
                return "assimp: " + ex.Message;
            }
        }

        // ----------------------------------------------------------------
        // Leitura de GLB / glTF: achata a hierarquia de nós com suas
        // transformações; cada primitiva leva o nome do material e da malha.
        // ----------------------------------------------------------------
        private static Carga LerGltf(string caminho, char eixoUp)
        {
            // Reads GLB or plain glTF into a Carga. Node transforms are baked into the vertices,
            // and each triangle primitive becomes its own mesh id.
            LeitorGltf leitor = new LeitorGltf();
            Carga c = new Carga();
            byte[] json, bin = null;
            string ext = (Path.GetExtension(caminho) ?? "").ToLowerInvariant();
            if (ext == ".glb")
            {
                using (FileStream fs = File.OpenRead(caminho))
                using (BinaryReader r = new BinaryReader(fs))
                {
                    // The GLB header is three 32-bit words: signature, container version and total
                    // length. The length is read and ignored.
                    uint magic = r.ReadUInt32();
                    uint ver = r.ReadUInt32();
                    r.ReadUInt32();   // tamanho total do arquivo
                    if (magic != 0x46546C67)
                        throw new Exception("não é um GLB (assinatura inválida).");
                    if (ver != 2)
                        throw new Exception("GLB versão " + ver + " não suportada (só 2.0).");
                    json = null;
                    // Reads length-prefixed chunks until fewer than 8 bytes remain. The type word
                    // selects the JSON or BIN chunk, and unknown types are skipped.
                    while (fs.Position + 8 <= fs.Length)
                    {
                        uint tam = r.ReadUInt32();
                        uint tipo = r.ReadUInt32();
                        byte[] dados = r.ReadBytes((int)tam);
                        if (tipo == 0x4E4F534A) json = dados;
                        else if (tipo == 0x004E4942) bin = dados;
                    }
                    if (json == null)
                        throw new Exception("GLB sem bloco JSON.");
                }
            }
            else
            {
                json = File.ReadAllBytes(caminho);
            }

            // The JSON is decoded as UTF-8 for both GLB and plain glTF.
            var gltf = JObject.Parse(Encoding.UTF8.GetString(json));
            // A file that requires a Draco extension is rejected before any geometry is read.
            var req = gltf["extensionsRequired"] as JArray;
            if (req != null)
                foreach (var e in req)
                    if (e.ToString().Contains("draco"))
                        throw new Exception("glTF com compressão Draco não é "
                                            + "suportado — exporte sem Draco.");

            // extras do asset: arquivo exportado já com as cores finais e a
            // qualidade com que foi gerado.
            try
            {
                // Errors in the optional extras are ignored, so the file still loads without these
                // flags.
                var extras = gltf["asset"]?["extras"] as JObject;
                if (extras != null)
                {
                    // cores_finais counts only when it is a JSON boolean; any other type leaves it
                    // false.
                    c.CoresFinais = extras["cores_finais"]?.Type == JTokenType.Boolean
                                    && (bool)extras["cores_finais"];
                    c.QualidadeCad = extras["gm_cad"]?.Type == JTokenType.String
                                     ? (string)extras["gm_cad"] : null;
                }
            }
            catch { }

            leitor.pasta = Path.GetDirectoryName(caminho) ?? "";
            leitor.buffers = new List<byte[]>();
            // Buffers are loaded in file order, so the buffer indices used by bufferViews match
            // the list positions.
            foreach (var b in gltf["buffers"] ?? new JArray())
            {
                string uri = (string)b["uri"];
                // A buffer without a uri is the GLB BIN chunk; a plain .gltf without one fails
                // here.
                if (uri == null) leitor.buffers.Add(bin ?? throw new Exception("GLB sem bloco BIN."));
                else if (uri.StartsWith("data:")) leitor.buffers.Add(Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1)));
                else
                {
                    // External buffer paths are URL-decoded and must stay inside the model's
                    // folder; otherwise the load stops.
                    string arqBuf = CaminhoNaPasta(leitor.pasta, Uri.UnescapeDataString(uri));
                    if (arqBuf == null)
                        throw new Exception("O buffer \"" + uri + "\" aponta para fora da pasta do modelo.");
                    leitor.buffers.Add(File.ReadAllBytes(arqBuf));
                }
            }
            // Missing arrays become empty ones, so the lookups below need no null checks.
            leitor.bviews = gltf["bufferViews"] as JArray ?? new JArray();
            leitor.accs = gltf["accessors"] as JArray ?? new JArray();
            leitor.mats = gltf["materials"] as JArray ?? new JArray();
            leitor.texs = gltf["textures"] as JArray ?? new JArray();
            leitor.imgs = gltf["images"] as JArray ?? new JArray();
            leitor.nodes = gltf["nodes"] as JArray ?? new JArray();
            JArray meshes = gltf["meshes"] as JArray ?? new JArray();

            leitor.instancias = new List<KeyValuePair<int, double[]>>();
            JArray scenes = gltf["scenes"] as JArray;
            List<int> raizes = new List<int>();
            if (scenes != null && scenes.Count > 0)
            {
                // Uses the scene named by "scene", or the first scene, as the root set.
                int sc = (int?)gltf["scene"] ?? 0;
                foreach (var x in scenes[sc]["nodes"] ?? new JArray())
                    raizes.Add((int)x);
            }
            else for (var i = 0; i < leitor.nodes.Count; i++) raizes.Add(i);

            // The visited set is shared by all roots, so each node is expanded once, under the
            // transform of the first path that reaches it.
            HashSet<int> vis = new HashSet<int>();
            foreach (int rz in raizes)
                leitor.Percorrer(rz, Identidade(), vis);

            // nenhum nó com malha: usa todas as malhas sem transformação
            if (leitor.instancias.Count == 0)
                for (var mi = 0; mi < meshes.Count; mi++)
                    leitor.instancias.Add(new KeyValuePair<int, double[]>(mi, Identidade()));

            // A mesh referenced by several nodes appears once per instance, each with its own
            // transform.
            foreach (var inst in leitor.instancias)
            {
                JToken malha = meshes[inst.Key];
                double[] mtx = inst.Value;
                foreach (var prim in malha["primitives"] ?? new JArray())
                {
                    // A missing mode defaults to 4 (triangles), as in glTF; strips, fans, lines
                    // and points are skipped.
                    if (((int?)prim["mode"] ?? 4) != 4)
                        continue;   // só triângulos
                    var attrs = prim["attributes"];
                    if (attrs?["POSITION"] == null)
                        continue;

                    int nP;
                    float[] pos = leitor.LerAcessor((int)attrs["POSITION"], out nP);
                    // The vertex count comes from the POSITION data, read as three floats per
                    // vertex.
                    int nV = pos.Length / 3;
                    float[] uv = null;
                    if (attrs["TEXCOORD_0"] != null)
                    {
                        int nU;
                        uv = leitor.LerAcessor((int)attrs["TEXCOORD_0"], out nU);
                    }
                    // Non-indexed primitives use vertices 0..nV-1 in order, so each three
                    // consecutive vertices form a triangle.
                    int[] tri = prim["indices"] != null ? leitor.LerIndices((int)prim["indices"])
                                                        : Enumerable.Range(0, nV).ToArray();
                    int matIdx = (int?)prim["material"] ?? -1;
                    int meshId = c.MeshMat.Count;
                    c.MeshMat.Add(matIdx);
                    // The name combines material and mesh name, so Classificar and Sugerir can
                    // match words in either.
                    c.MeshNome.Add(leitor.NomeMaterial(matIdx) + " "
                                    + (string)malha["name"]);

                    // Base offset that turns this primitive's local indices into indices of c.V.
                    int baseV = c.V.Count;
                    for (var i = 0; i < nV; i++)
                    {
                        double x = pos[i * 3], y = pos[i * 3 + 1], z = pos[i * 3 + 2];
                        // Applies the column-major node matrix to the point (x,y,z,1); elements
                        // 12..14 hold the translation.
                        double x2 = mtx[0] * x + mtx[4] * y + mtx[8] * z + mtx[12];
                        double y2 = mtx[1] * x + mtx[5] * y + mtx[9] * z + mtx[13];
                        double z2 = mtx[2] * x + mtx[6] * y + mtx[10] * z + mtx[14];
                        c.V.Add(Mapear(x2, y2, z2, eixoUp));
                    }
                    for (var t = 0; t + 2 < tri.Length; t += 3)
                    {
                        int a = tri[t], b = tri[t + 1], cc = tri[t + 2];
                        // A triangle that names a vertex beyond this primitive is skipped instead
                        // of reading past the position data.
                        if (a >= nV || b >= nV || cc >= nV)
                            continue;
                        c.Faces.Add(new[] { a + baseV, b + baseV, cc + baseV });
                        c.FaceMesh.Add(meshId);
                        // Stores 1 minus the mean v, converting glTF's top-left UV origin to the
                        // bottom-left convention that Amostrar expects.
                        c.UvPorFace.Add(uv != null
                            ? new[] { (uv[a * 2] + uv[b * 2] + uv[cc * 2]) / 3.0,
                                      1 - (uv[a * 2 + 1] + uv[b * 2 + 1] + uv[cc * 2 + 1]) / 3.0 }
                            : null);
                    }
                }
            }
            c.TexturaDe = leitor.Textura;
            c.CorDifusaDe = leitor.CorBase;
            return c;
        }

        // caminho relativo do glTF resolvido dentro da pasta do modelo;
        // null se sair dela.
        private static string CaminhoNaPasta(string pasta, string relativo)
        {
            // Both paths are made absolute, so ".." segments are resolved before the containment
            // test.
            string raiz = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta);
            string arq = Path.GetFullPath(Path.Combine(raiz, relativo));
            // The trailing separator keeps a sibling such as "model2" from passing as inside
            // "model".
            string prefixo = Path.EndsInDirectorySeparator(raiz)
                ? raiz : raiz + Path.DirectorySeparatorChar;
            // The comparison ignores case; the resolved absolute path is returned only when it
            // lies under the folder.
            return arq.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? arq : null;
        }

        // ----- álgebra mínima para matrizes 4x4 em coluna-major (glTF) -----
        private static double[] Identidade()
        {
            // Column-major 4x4 identity; it is also the root transform for the node walk.
            return new double[] { 1, 0, 0, 0,
                                  0, 1, 0, 0,
                                  0, 0, 1, 0,
                                  0, 0, 0, 1 };
        }

        /// <summary>
        /// Column-major product R = A·B. Callers pass the parent first, so the child's local
        /// transform is applied to the point before the parent's.
        /// </summary>
        private static double[] Mul(double[] A, double[] B)
        {
            double[] R = new double[16];
            for (var col = 0; col < 4; col++)
                for (var lin = 0; lin < 4; lin++)
                {
                    double s = 0;
                    for (var k = 0; k < 4; k++)
                        s += A[k * 4 + lin] * B[col * 4 + k];
                    R[col * 4 + lin] = s;
                }
            return R;
        }

        /// <summary>
        /// A node's local matrix: an explicit 16-value "matrix" wins; otherwise it is built from
        /// translation, rotation and scale, each defaulting to identity.
        /// </summary>
        private static double[] MatNode(JToken n)
        {
            JArray m = n["matrix"] as JArray;
            if (m != null && m.Count == 16)
            {
                double[] M = new double[16];
                for (var i = 0; i < 16; i++)
                    M[i] = (double)m[i];
                return M;
            }
            double[] t = { 0, 0, 0 };
            double[] s = { 1, 1, 1 };
            double[] q = { 0, 0, 0, 1 };
            JArray T = n["translation"] as JArray;
            if (T != null)
                for (var i = 0; i < 3; i++)
                    t[i] = (double)T[i];
            JArray S = n["scale"] as JArray;
            if (S != null)
                for (var i = 0; i < 3; i++)
                    s[i] = (double)S[i];
            JArray Q = n["rotation"] as JArray;
            if (Q != null)
                for (var i = 0; i < 4; i++)
                    q[i] = (double)Q[i];
            double qx = q[0], qy = q[1], qz = q[2], qw = q[3];
            // Builds T·R·S in column-major order: each rotation column is multiplied by its axis
            // scale, and the last column holds the translation.
            return new double[]
            {
                (1 - 2 * (qy * qy + qz * qz)) * s[0], 2 * (qx * qy + qz * qw) * s[0], 2 * (qx * qz - qy * qw) * s[0], 0,
                2 * (qx * qy - qz * qw) * s[1], (1 - 2 * (qx * qx + qz * qz)) * s[1], 2 * (qy * qz + qx * qw) * s[1], 0,
                2 * (qx * qz + qy * qw) * s[2], 2 * (qy * qz - qx * qw) * s[2], (1 - 2 * (qx * qx + qy * qy)) * s[2], 0,
                t[0], t[1], t[2], 1
            };
        }

        // ----- sugestão de categoria e porte pelo nome do arquivo e dos materiais -----
        private static void Sugerir(string caminho, List<string> materiais, Modelo mod)
        {
            // Searches the lowercased file name together with every material name joined by
            // spaces.
            string texto = (Path.GetFileNameWithoutExtension(caminho) ?? "").ToLowerInvariant()
                         + " " + string.Join(" ", materiais).ToLowerInvariant();
            // The first matching rule wins, so a file called "palm_bush" is suggested as a palm of
            // size 10.
            if (texto.Contains("palm") || texto.Contains("palmeira"))
            {
                mod.CategoriaSugerida = "palmeira";
                mod.PorteSugerido = 10;
                return;
            }
            if (texto.Contains("bush") || texto.Contains("shrub") || texto.Contains("arbust"))
            {
                mod.CategoriaSugerida = "arbusto";
                mod.PorteSugerido = 2.5;
                return;
            }
            if (texto.Contains("flower") || texto.Contains("flor") || texto.Contains("petal"))
            {
                mod.CategoriaSugerida = "ornamental";
                mod.PorteSugerido = 0.5;
                return;
            }
            if (texto.Contains("grass") || texto.Contains("capim") || texto.Contains("mushroom")
                || texto.Contains("cogumelo") || texto.Contains("cactus") || texto.Contains("cacto"))
            {
                mod.CategoriaSugerida = "ornamental";
                mod.PorteSugerido = 1;
                return;
            }
            // With no keyword match the model is treated as a tree of size 8.
            mod.CategoriaSugerida = "arvore";
            mod.PorteSugerido = 8;
        }

        // ----- extração de dados do GLB -----
        private sealed class LeitorGltf
        {
            /// <summary>
            /// JSON arrays and decoded buffers from LerGltf, shared by every lookup method below;
            /// LerGltf fills all of them before any lookup runs.
            /// </summary>
            public JArray bviews;
            public List<byte[]> buffers;
            public JArray accs;
            public JArray mats;
            public JArray nodes;
            /// <summary>
            /// Mesh index and accumulated world matrix for each node instance found by Percorrer.
            /// </summary>
            public List<KeyValuePair<int, double[]>> instancias;
            public JArray texs;
            public JArray imgs;
            public string pasta;

            /// <summary>
            /// Returns a copy of the bytes of one bufferView; stride is 0 when the view does not
            /// declare byteStride.
            /// </summary>
            internal byte[] BufferView(int idx, out int stride)
                {
                    JToken bv = bviews[idx];
                    stride = (int?)bv["byteStride"] ?? 0;
                    byte[] buf = buffers[(int)bv["buffer"]];
                    int ofs = (int?)bv["byteOffset"] ?? 0;
                    int len = (int)bv["byteLength"];
                    byte[] d = new byte[len];
                    // The slice is copied, so offsets inside it are relative to the view's start.
                    Buffer.BlockCopy(buf, ofs, d, 0, len);
                    return d;
                }

            /// <summary>
            /// Decodes an accessor into a flat float array of count × components, whatever the
            /// stored component type.
            /// </summary>
            internal float[] LerAcessor(int ai, out int ncomp)
                {
                    JToken a = accs[ai];
                    int count = (int)a["count"];
                    string tipo = (string)a["type"];
                    int ctipo = (int)a["componentType"];
                    // Unknown types such as matrices are read as one component per element.
                    ncomp = tipo == "SCALAR" ? 1 : tipo == "VEC2" ? 2
                          : tipo == "VEC3" ? 3 : tipo == "VEC4" ? 4 : 1;
                    // An accessor with no bufferView returns all zeros, as glTF defines.
                    if (a["bufferView"] == null)
                        return new float[count * ncomp];   // acessor “vazio”
                    int stride;
                    byte[] d = BufferView((int)a["bufferView"], out stride);
                    int ofs = (int?)a["byteOffset"] ?? 0;
                    bool norm = (bool?)a["normalized"] ?? false;
                    // Component sizes: 5126 float and 5125 unsigned int take 4 bytes, 5123/5122
                    // 16-bit ints take 2, and the rest take 1.
                    int tam = ctipo == 5126 ? 4 : ctipo == 5123 || ctipo == 5122 ? 2
                            : ctipo == 5125 ? 4 : 1;
                    // An interleaved view uses its declared stride between elements; a tightly
                    // packed one uses component size × count.
                    int passo = stride > 0 ? stride : tam * ncomp;
                    float[] R = new float[count * ncomp];
                    for (var i = 0; i < count; i++)
                        for (var k = 0; k < ncomp; k++)
                        {
                            int p = ofs + i * passo + k * tam;
                            float v;
                            switch (ctipo)
                            {
                                case 5126: v = BitConverter.ToSingle(d, p); break;
                                // Normalized integers are scaled to 0..1 (or -1..1 for signed
                                // types); without the flag the raw integer is kept.
                                case 5123: v = BitConverter.ToUInt16(d, p); if (norm) v /= 65535f; break;
                                case 5122: v = BitConverter.ToInt16(d, p); if (norm) v /= 32767f; break;
                                case 5125: v = BitConverter.ToUInt32(d, p); break;
                                case 5121: v = d[p]; if (norm) v /= 255f; break;
                                default: v = (sbyte)d[p]; if (norm) v /= 127f; break;
                            }
                            R[i * ncomp + k] = v;
                        }
                    return R;
                }

            /// <summary>
            /// Reads triangle indices as ints from 32-bit, 16-bit or 8-bit unsigned components.
            /// </summary>
            internal int[] LerIndices(int ai)
                {
                    JToken a = accs[ai];
                    int count = (int)a["count"];
                    int tipo = (int)a["componentType"];
                    int stride;
                    byte[] d = BufferView((int)a["bufferView"], out stride);
                    int ofs = (int?)a["byteOffset"] ?? 0;
                    // Any component type other than 5125 or 5123 is read as one unsigned byte.
                    int tam = tipo == 5125 ? 4 : tipo == 5123 ? 2 : 1;
                    int passo = stride > 0 ? stride : tam;
                    int[] R = new int[count];
                    for (var i = 0; i < count; i++)
                    {
                        int p = ofs + i * passo;
                        R[i] = tipo == 5125 ? (int)BitConverter.ToUInt32(d, p)
                             : tipo == 5123 ? BitConverter.ToUInt16(d, p) : d[p];
                    }
                    return R;
                }

            /// <summary>
            /// Returns an empty string for a missing or out-of-range material, including -1 for
            /// primitives without one.
            /// </summary>
            internal string NomeMaterial(int mi)
                {
                    string abl = mi >= 0 && mi < mats.Count
                        ? (string)mats[mi]["name"] : null;
                    if (abl == null) abl = "";
                    return abl;
                }

            /// <summary>
            /// Depth-first walk that accumulates parent × local transforms and records one instance
            /// for every node that has a mesh.
            /// </summary>
            internal void Percorrer(int ni, double[] pai, HashSet<int> vis)
                {
                    // A node already visited is skipped, which also stops endless loops through
                    // cyclic child lists.
                    if (!vis.Add(ni))
                        return;
                    JToken n = nodes[ni];
                    double[] l = ConversorVegetacao.MatNode(n);
                    double[] cum = ConversorVegetacao.Mul(pai, l);
                    if (n["mesh"] != null)
                        instancias.Add(new KeyValuePair<int, double[]>((int)n["mesh"], cum));
                    foreach (var ch in n["children"] ?? new JArray())
                        Percorrer((int)ch, cum, vis);
                }

            /// <summary>
            /// Finds the material's base colour image through texture → source → image, or returns
            /// null when any link is missing.
            /// </summary>
            internal Bitmap Textura(int mi)
                {
                    if (mi < 0 || mi >= mats.Count)
                        return null;
                    JToken bct = mats[mi]["pbrMetallicRoughness"]?["baseColorTexture"];
                    if (bct == null)
                        return null;
                    int ti = (int)bct["index"];
                    if (ti < 0 || ti >= texs.Count)
                        return null;
                    JToken src = texs[ti]["source"];
                    if (src == null)
                        return null;
                    JToken img = imgs[(int)src];
                    // Images in a bufferView are decoded from a copied slice of the buffer.
                    if (img["bufferView"] != null)
                    {
                        byte[] d = BufferView((int)img["bufferView"], out _);
                        using (MemoryStream ms = new MemoryStream(d))
                        using (Bitmap b = new Bitmap(ms))
                            return new Bitmap(b);   // cópia independente do stream
                    }
                    string uri = (string)img["uri"];
                    if (uri == null)
                        return null;
                    if (uri.StartsWith("data:"))
                    {
                        byte[] d = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
                        using (MemoryStream ms = new MemoryStream(d))
                        using (Bitmap b = new Bitmap(ms))
                            return new Bitmap(b);
                    }
                    // An external image follows the same folder-containment rule as external
                    // buffers.
                    string arq = CaminhoNaPasta(pasta, Uri.UnescapeDataString(uri));
                    if (arq == null || !File.Exists(arq))
                        return null;
                    using (Bitmap b = new Bitmap(arq))
                        return new Bitmap(b);
                }

            /// <summary>
            /// Material base colour factor as 0..255 RGB; alpha is ignored and out-of-range values
            /// are clamped.
            /// </summary>
            internal int[] CorBase(int mi)
                {
                    if (mi < 0 || mi >= mats.Count)
                        return null;
                    JArray bcf = mats[mi]["pbrMetallicRoughness"]?["baseColorFactor"] as JArray;
                    if (bcf == null || bcf.Count < 3)
                        return null;
                    return new[] { Clamp((int)((double)bcf[0] * 255.0)),
                                   Clamp((int)((double)bcf[1] * 255.0)),
                                   Clamp((int)((double)bcf[2] * 255.0)) };
                }
        }

        // ----------------------------------------------------------------
        // Miniatura para o catálogo: projeção ortográfica com giro azimutal
        // e inclinação de 8°, faces pintadas do fundo para a frente.
        // ----------------------------------------------------------------
        public static Bitmap Miniatura(Modelo m, int W = 256, double azGraus = 35)
        {
            // Rotation around the vertical axis, in radians.
            double az = azGraus * Math.PI / 180.0;
            // A fixed 8° tilt shows the crown slightly from above.
            double tl = 8 * Math.PI / 180.0;

            List<Tuple<double[], double[], double[], double, Color>> primitivas =
                new List<Tuple<double[], double[], double[], double, Color>>();
            double minX = double.MaxValue, maxX = double.MinValue,
                   minY = double.MaxValue, maxY = double.MinValue;
            // The rotation pivot is the mean of all group vertices in X and Y; Z is left as is.
            double cx = 0, cy = 0;
            int n = 0;
            foreach (Grupo g in m.Grupos)
                foreach (double[] p in g.V)
                {
                    cx += p[0];
                    cy += p[1];
                    n++;
                }
            // With no vertices a blank transparent bitmap is returned.
            if (n == 0)
                return new Bitmap(W, W);
            cx /= n;
            cy /= n;

            // Rotates about Z and tilts about the screen X axis. The result is [screen x, screen
            // up, depth].
            double[] Proj(double[] p)
            {
                double px = p[0] - cx, py = p[1] - cy, pz = p[2];
                double xr = px * Math.Cos(az) - py * Math.Sin(az);
                double yr = px * Math.Sin(az) + py * Math.Cos(az);
                // Larger depth means nearer the viewer, so these faces are painted later.
                return new[] { xr, pz * Math.Cos(tl) - yr * Math.Sin(tl),
                                pz * Math.Sin(tl) + yr * Math.Cos(tl) };
            }

            foreach (Grupo g in m.Grupos)
            {
                Color cor = Color.FromArgb(Clamp(g.R), Clamp(g.G), Clamp(g.B));
                foreach (int[] f in g.F)
                {
                    double[] A = Proj(g.V[f[0]]), B = Proj(g.V[f[1]]), C = Proj(g.V[f[2]]);
                    // Each face is sorted by the mean depth of its corners; there is no per-pixel
                    // depth test, so intersecting faces can overlap wrongly.
                    double profund = (A[2] + B[2] + C[2]) / 3.0;
                    primitivas.Add(Tuple.Create(A, B, C, profund, cor));
                    foreach (double[] p in new[] { A, B, C })
                    {
                        if (p[0] < minX) minX = p[0];
                        if (p[0] > maxX) maxX = p[0];
                        if (p[1] < minY) minY = p[1];
                        if (p[1] > maxY) maxY = p[1];
                    }
                }
            }

            // The 1e-6 floor keeps a flat projection from dividing by zero.
            double larg = Math.Max(1e-6, maxX - minX);
            double alt = Math.Max(1e-6, maxY - minY);
            // Fits the longer side into W-14 pixels, leaving a 7-pixel margin; W = 256 gives 242
            // pixels.
            double escala = (W - 14) / Math.Max(larg, alt);
            // Centres the shorter side inside the square image.
            double ox = (W - larg * escala) / 2;
            double oy = (W - alt * escala) / 2;

            Bitmap bmp = new Bitmap(W, W);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(248, 249, 250));
                // Painter's order: farthest faces first, nearest last, so nearer faces cover
                // farther ones.
                foreach (var prim in primitivas.OrderBy(t => t.Item4))
                {
                    PointF[] pts = { Pt(prim.Item1, minX, minY, escala, ox, oy, W),
                                     Pt(prim.Item2, minX, minY, escala, ox, oy, W),
                                     Pt(prim.Item3, minX, minY, escala, ox, oy, W) };
                    using (var b = new SolidBrush(prim.Item5))
                        g.FillPolygon(b, pts);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Converts a projected point to pixels, flipping Y because bitmap rows grow downward.
        /// </summary>
        private static PointF Pt(double[] p, double mnx, double mny, double sc,
                                 double ox, double oy, int W)
        {
            return new PointF(
                (float)((p[0] - mnx) * sc + ox),
                (float)(W - ((p[1] - mny) * sc + oy)));
        }

        // ---------------- utilitários ----------------
        // Eixo “para cima”: 'Z' mantém os eixos, 'X' os roda e o padrão
        // ('Y', como no glTF) leva o Y do arquivo para o Z do desenho.
        private static double[] Mapear(double x, double y, double z, char eixo)
        {
            // 'X' rotates the axes cyclically, so the file's X becomes the drawing's Z.
            if (eixo == 'X') return new[] { y, z, x };
            if (eixo == 'Z') return new[] { x, y, z };
            // Any other value, 'Y' included, sends file Y to drawing Z and file Z to -Y. This
            // keeps a right-handed frame: file (1,2,3) becomes (1,-3,2).
            return new[] { x, -z, y };
        }

        private static double[] Sub(double[] a, double[] b)
        {
            return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        /// <summary>
        /// Its length is twice the triangle's area, so Ler can normalize it for shading.
        /// </summary>
        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        /// <summary>
        /// Limits a channel to 0..255 so colour arithmetic can never go outside a byte.
        /// </summary>
        private static int Clamp(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

        // MEDIAN-CUT: ``cols`` = (r,g,b) por face; devolve rótulos (índice
        // da cor da paleta por face) e a paleta (média de cada caixa).
        private static void MedianCut(int[][] cols, int maxc,
                                      out int[] lab, out int[][] pal)
        {
            // Splits the colour set until maxc boxes exist or no box can be split, then labels
            // each colour with its box. Ler always passes at least one face.
            int n = cols.Length;
            List<List<int>> caixas = new List<List<int>>();
            // Starts with a single box that holds every face index.
            caixas.Add(Enumerable.Range(0, n).ToList());
            while (caixas.Count < maxc)
            {
                // divide a caixa de maior amplitude em algum canal
                int melhorE = -1, melhorC = -1, canMelhor = 0;
                for (var ci = 0; ci < caixas.Count; ci++)
                {
                    List<int> cx = caixas[ci];
                    // A box with one face cannot be split.
                    if (cx.Count < 2)
                        continue;
                    int[] mi = { 255, 255, 255 }, ma = { 0, 0, 0 };
                    foreach (int i in cx)
                        for (var k = 0; k < 3; k++)
                        {
                            if (cols[i][k] < mi[k]) mi[k] = cols[i][k];
                            if (cols[i][k] > ma[k]) ma[k] = cols[i][k];
                        }
                    int maxE = 0, can = 0;
                    for (var k = 0; k < 3; k++)
                        if (ma[k] - mi[k] > maxE) { maxE = ma[k] - mi[k]; can = k; }
                    // Picks the box with the widest range in any one channel; ties keep the
                    // earlier box.
                    if (maxE > melhorE)
                    { melhorE = maxE; melhorC = ci; canMelhor = can; }
                }
                // When every box holds only identical colours, splitting stops, so the palette can
                // have fewer than maxc entries.
                if (melhorC < 0 || melhorE <= 0)
                    break;   // nada mais a dividir
                List<int> grupo = caixas[melhorC];
                // Sorting on the widest channel and splitting at the count midpoint gives halves
                // of nearly equal size. Example: 5 faces split into 2 and 3, and both halves stay
                // non-empty.
                grupo.Sort((a, b) => cols[a][canMelhor].CompareTo(cols[b][canMelhor]));
                int meio = grupo.Count / 2;
                caixas[melhorC] = grupo.Take(meio).ToList();
                caixas.Add(grupo.Skip(meio).ToList());
            }
            lab = new int[n];
            pal = new int[caixas.Count][];
            for (var ci = 0; ci < caixas.Count; ci++)
            {
                long somaR = 0, somaG = 0, somaB = 0;
                foreach (int i in caixas[ci])
                {
                    lab[i] = ci;
                    somaR += cols[i][0];
                    somaG += cols[i][1];
                    somaB += cols[i][2];
                }
                // The palette entry is the integer mean of the box's colours; the Max guard
                // protects the division.
                int total = Math.Max(1, caixas[ci].Count);
                pal[ci] = new[] { (int)(somaR / total), (int)(somaG / total),
                                  (int)(somaB / total) };
            }
        }
    }
}
