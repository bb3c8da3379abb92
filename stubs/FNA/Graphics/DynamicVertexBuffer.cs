// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A vertex buffer rewritten often (particles, trails). The options of its SetData only tell a GPU what may be
/// overwritten while in use; with no GPU behind it, every write lands at once.
/// </summary>
public class DynamicVertexBuffer : VertexBuffer
{
    /// <summary>A dynamic buffer for <paramref name="vertexCount"/> vertices laid out by <paramref name="vertexDeclaration"/>.</summary>
    public DynamicVertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount,
        BufferUsage bufferUsage)
        : base(graphicsDevice, vertexDeclaration, vertexCount, bufferUsage)
    {
    }

    /// <summary>Writes a part of <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct =>
        SetData(0, data, startIndex, elementCount, Unsafe.SizeOf<T>(), options);

    /// <summary>Writes a part of <paramref name="data"/> at <paramref name="offsetInBytes"/>, one element every <paramref name="vertexStride"/> bytes.</summary>
    public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride,
        SetDataOptions options) where T : struct =>
        SetData(offsetInBytes, data, startIndex, elementCount, vertexStride);
}
