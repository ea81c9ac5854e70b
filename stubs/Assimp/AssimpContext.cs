// Stands in for AssimpNet's Assimp.AssimpContext: ImportFile calls aiImportFile in libassimp.so.5,
// copies the scene into managed objects (Scene, Mesh, Material, EmbeddedTexture) and releases it.
using System;
using Assimp.Unmanaged;

namespace Assimp
{
    public class AssimpContext : IDisposable
    {
        private bool _descartado;

        /// <summary>Lê o arquivo 3D; lança AssimpException com a mensagem do assimp se falhar.</summary>
        public Scene ImportFile(string file, PostProcessSteps postProcessFlags)
        {
            if (_descartado) throw new ObjectDisposedException(nameof(AssimpContext));
            if (string.IsNullOrEmpty(file)) throw new ArgumentNullException(nameof(file));
            // The struct offsets in Scene are those of assimp 5.2 built for 64-bit.
            if (IntPtr.Size != 8) throw new PlatformNotSupportedException("assimp: só 64 bits");
            IntPtr p = Nativo.aiImportFile(file, (uint)postProcessFlags);
            if (p == IntPtr.Zero)
                throw new AssimpException("Error importing file: " + Nativo.LerTextoC(Nativo.aiGetErrorString()));
            try
            {
                return Scene.Copiar(p);
            }
            finally
            {
                Nativo.aiReleaseImport(p);
            }
        }

        public void Dispose()
        {
            // Every scene is copied and released inside ImportFile, so nothing native is held here.
            _descartado = true;
        }
    }
}
