// Stands in for AssimpNet's value types and flags (Assimp.Vector3D, Color4D, PostProcessSteps,
// AssimpException): only the members the plug-in reads, laid out as assimp's C structs.
using System;

namespace Assimp
{
    /// <summary>aiVector3D: três floats.</summary>
    public struct Vector3D
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; }

        public override string ToString() => "{X:" + X + " Y:" + Y + " Z:" + Z + "}";
    }

    /// <summary>aiColor4D: RGBA em floats 0..1.</summary>
    public struct Color4D
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color4D(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    /// <summary>Passos de pós-processamento (os valores de aiPostProcessSteps).</summary>
    [Flags]
    public enum PostProcessSteps : uint
    {
        None = 0x0,
        JoinIdenticalVertices = 0x2,
        Triangulate = 0x8,
        PreTransformVertices = 0x100,
    }

    /// <summary>Falha da importação, com o texto de aiGetErrorString.</summary>
    public class AssimpException : Exception
    {
        public AssimpException(string mensagem) : base(mensagem) { }
    }
}
