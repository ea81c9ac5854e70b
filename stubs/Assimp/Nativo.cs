// Stands in for AssimpNet's Assimp.Unmanaged layer: AssimpLibrary (the version of the loaded
// library) and the few functions of assimp's C API (cimport.h, material.h, version.h) that the
// managed types call, in Debian's libassimp.so.5 (assimp 5.2).
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Assimp.Unmanaged
{
    internal static class Nativo
    {
        private const string Lib = "libassimp.so.5";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr aiImportFile([MarshalAs(UnmanagedType.LPStr)] string arquivo, uint flags);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void aiReleaseImport(IntPtr cena);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr aiGetErrorString();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int aiGetMaterialColor(IntPtr mat, [MarshalAs(UnmanagedType.LPStr)] string chave,
            uint tipo, uint indice, [Out] float[] rgba);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int aiGetMaterialString(IntPtr mat, [MarshalAs(UnmanagedType.LPStr)] string chave,
            uint tipo, uint indice, IntPtr aiString);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aiGetMaterialTextureCount(IntPtr mat, uint tipo);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int aiGetMaterialTexture(IntPtr mat, uint tipo, uint indice, IntPtr aiString,
            IntPtr mapping, IntPtr uvindex, IntPtr blend, IntPtr op, IntPtr mapmode, IntPtr flags);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aiGetVersionMajor();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aiGetVersionMinor();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint aiGetVersionRevision();

        // aiString: uint32 length followed by char data[1024] (MAXLEN), 1028 bytes in all.
        internal const int TamanhoAiString = 1028;

        /// <summary>Lê um aiString (UTF-8) na posição dada.</summary>
        internal static string LerAiString(IntPtr p)
        {
            int n = Marshal.ReadInt32(p);
            if (n <= 0) return "";
            if (n > 1024) n = 1024;
            var b = new byte[n];
            Marshal.Copy(p + 4, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        /// <summary>Texto C (UTF-8, terminado em zero) ou "" se nulo.</summary>
        internal static string LerTextoC(IntPtr p)
        {
            if (p == IntPtr.Zero) return "";
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }
    }

    /// <summary>Versão da biblioteca nativa carregada.</summary>
    public sealed class AssimpLibrary
    {
        private static readonly AssimpLibrary _instancia = new AssimpLibrary();

        private AssimpLibrary() { }

        public static AssimpLibrary Instance => _instancia;

        public uint GetVersionMajor() => Nativo.aiGetVersionMajor();

        public uint GetVersionMinor() => Nativo.aiGetVersionMinor();

        public uint GetVersionRevision() => Nativo.aiGetVersionRevision();
    }
}
