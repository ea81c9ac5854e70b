// Stands in for AssimpNet's Assimp.Scene, Mesh, Face, Material, TextureSlot and EmbeddedTexture:
// managed copies read from assimp's aiScene, aiMesh, aiFace, aiMaterial and aiTexture (assimp 5.2,
// 64-bit layout) at the offsets below.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Assimp.Unmanaged;

namespace Assimp
{
    public class Scene
    {
        // aiScene
        private const int OfsNumMeshes = 16, OfsMeshes = 24, OfsNumMaterials = 32, OfsMaterials = 40,
                          OfsNumTextures = 64, OfsTextures = 72;

        public List<Mesh> Meshes { get; } = new List<Mesh>();
        public List<Material> Materials { get; } = new List<Material>();
        public List<EmbeddedTexture> Textures { get; } = new List<EmbeddedTexture>();

        public int MeshCount => Meshes.Count;
        public int MaterialCount => Materials.Count;
        public int TextureCount => Textures.Count;
        public bool HasTextures => Textures.Count > 0;

        internal static Scene Copiar(IntPtr p)
        {
            var s = new Scene();
            foreach (IntPtr m in Ponteiros(p, OfsNumMeshes, OfsMeshes)) s.Meshes.Add(Mesh.Copiar(m));
            foreach (IntPtr m in Ponteiros(p, OfsNumMaterials, OfsMaterials)) s.Materials.Add(Material.Copiar(m));
            foreach (IntPtr t in Ponteiros(p, OfsNumTextures, OfsTextures)) s.Textures.Add(EmbeddedTexture.Copiar(t));
            return s;
        }

        /// <summary>Um array C de ponteiros (T**) com a contagem em outro campo.</summary>
        private static IEnumerable<IntPtr> Ponteiros(IntPtr p, int ofsN, int ofsArray)
        {
            int n = Marshal.ReadInt32(p, ofsN);
            IntPtr arr = Marshal.ReadIntPtr(p, ofsArray);
            if (n <= 0 || arr == IntPtr.Zero) yield break;
            for (int i = 0; i < n; i++) yield return Marshal.ReadIntPtr(arr, i * IntPtr.Size);
        }
    }

    public class Mesh
    {
        // aiMesh; AI_MAX_NUMBER_OF_TEXTURECOORDS = 8 pointers at mTextureCoords.
        private const int OfsNumVertices = 4, OfsNumFaces = 8, OfsVertices = 16, OfsTextureCoords = 112,
                          OfsFaces = 208, OfsMaterialIndex = 232, MaxCanaisUv = 8, TamanhoFace = 16;

        public List<Vector3D> Vertices { get; } = new List<Vector3D>();
        public List<Face> Faces { get; } = new List<Face>();
        /// <summary>
        /// Channels the mesh lacks stay null here, while AssimpNet fills all eight slots with empty
        /// lists; HasTextureCoords treats both as absent.
        /// </summary>
        public List<Vector3D>[] TextureCoordinateChannels { get; } = new List<Vector3D>[MaxCanaisUv];
        public int MaterialIndex { get; private set; }

        public int VertexCount => Vertices.Count;
        public int FaceCount => Faces.Count;

        public bool HasTextureCoords(int channelIndex) =>
            channelIndex >= 0 && channelIndex < MaxCanaisUv
            && TextureCoordinateChannels[channelIndex] != null && TextureCoordinateChannels[channelIndex].Count > 0;

        internal static Mesh Copiar(IntPtr p)
        {
            var m = new Mesh();
            int nv = Marshal.ReadInt32(p, OfsNumVertices);
            int nf = Marshal.ReadInt32(p, OfsNumFaces);
            m.MaterialIndex = Marshal.ReadInt32(p, OfsMaterialIndex);
            m.Vertices.AddRange(Vetores(Marshal.ReadIntPtr(p, OfsVertices), nv));
            for (int c = 0; c < MaxCanaisUv; c++)
            {
                IntPtr uv = Marshal.ReadIntPtr(p, OfsTextureCoords + c * IntPtr.Size);
                if (uv != IntPtr.Zero) m.TextureCoordinateChannels[c] = Vetores(uv, nv);
            }
            IntPtr faces = Marshal.ReadIntPtr(p, OfsFaces);
            if (faces != IntPtr.Zero)
                for (int i = 0; i < nf; i++) m.Faces.Add(Face.Copiar(faces + i * TamanhoFace));
            return m;
        }

        /// <summary>n aiVector3D (3 floats cada) a partir de p.</summary>
        private static List<Vector3D> Vetores(IntPtr p, int n)
        {
            var l = new List<Vector3D>(Math.Max(0, n));
            if (p == IntPtr.Zero || n <= 0) return l;
            var f = new float[n * 3];
            Marshal.Copy(p, f, 0, f.Length);
            for (int i = 0; i < n; i++) l.Add(new Vector3D(f[3 * i], f[3 * i + 1], f[3 * i + 2]));
            return l;
        }
    }

    public class Face
    {
        public List<int> Indices { get; } = new List<int>();

        public int IndexCount => Indices.Count;

        // aiFace: uint mNumIndices, then (after padding) uint* mIndices.
        internal static Face Copiar(IntPtr p)
        {
            var f = new Face();
            int n = Marshal.ReadInt32(p, 0);
            IntPtr idx = Marshal.ReadIntPtr(p, 8);
            if (n > 0 && idx != IntPtr.Zero)
            {
                var a = new int[n];
                Marshal.Copy(idx, a, 0, n);
                f.Indices.AddRange(a);
            }
            return f;
        }
    }

    /// <summary>Textura de um material: o caminho como está no modelo ("*n" = embutida n).</summary>
    public struct TextureSlot
    {
        public string FilePath;
    }

    public class Material
    {
        private const uint TexturaDifusa = 1;   // aiTextureType_DIFFUSE

        public string Name { get; private set; } = "";
        public bool HasColorDiffuse { get; private set; }
        public Color4D ColorDiffuse { get; private set; }
        public bool HasTextureDiffuse { get; private set; }
        public TextureSlot TextureDiffuse { get; private set; }

        internal static Material Copiar(IntPtr p)
        {
            var m = new Material();
            IntPtr s = Marshal.AllocHGlobal(Nativo.TamanhoAiString);
            try
            {
                // aiReturn_SUCCESS is 0; the keys are AI_MATKEY_NAME and AI_MATKEY_COLOR_DIFFUSE.
                Marshal.WriteInt32(s, 0);
                if (Nativo.aiGetMaterialString(p, "?mat.name", 0, 0, s) == 0) m.Name = Nativo.LerAiString(s);
                var rgba = new float[4];
                if (Nativo.aiGetMaterialColor(p, "$clr.diffuse", 0, 0, rgba) == 0)
                {
                    m.HasColorDiffuse = true;
                    m.ColorDiffuse = new Color4D(rgba[0], rgba[1], rgba[2], rgba[3]);
                }
                Marshal.WriteInt32(s, 0);
                if (Nativo.aiGetMaterialTextureCount(p, TexturaDifusa) > 0
                    && Nativo.aiGetMaterialTexture(p, TexturaDifusa, 0, s, IntPtr.Zero, IntPtr.Zero,
                           IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) == 0)
                {
                    m.HasTextureDiffuse = true;
                    m.TextureDiffuse = new TextureSlot { FilePath = Nativo.LerAiString(s) };
                }
            }
            finally
            {
                Marshal.FreeHGlobal(s);
            }
            return m;
        }
    }

    public class EmbeddedTexture
    {
        // aiTexture: mWidth, mHeight, achFormatHint[9], pcData. mHeight 0 means pcData holds
        // mWidth bytes of a compressed file (png, jpg …).
        private const int OfsWidth = 0, OfsHeight = 4, OfsData = 24;

        public byte[] CompressedData { get; private set; }

        public bool HasCompressedData => CompressedData != null && CompressedData.Length > 0;

        internal static EmbeddedTexture Copiar(IntPtr p)
        {
            var t = new EmbeddedTexture();
            int w = Marshal.ReadInt32(p, OfsWidth), h = Marshal.ReadInt32(p, OfsHeight);
            IntPtr dados = Marshal.ReadIntPtr(p, OfsData);
            // An uncompressed texture (mHeight above zero) leaves CompressedData null and its
            // texels are not copied; AssimpNet would expose them through NonCompressedData.
            if (h == 0 && w > 0 && dados != IntPtr.Zero)
            {
                t.CompressedData = new byte[w];
                Marshal.Copy(dados, t.CompressedData, 0, w);
            }
            return t;
        }
    }
}
