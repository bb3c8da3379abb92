// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A buffer of vertices of one layout; it keeps the bytes SetData writes.</summary>
public class VertexBuffer : GraphicsResource
{
    internal readonly BufferData Data;

    /// <summary>A buffer for <paramref name="vertexCount"/> vertices laid out by <paramref name="vertexDeclaration"/>.</summary>
    public VertexBuffer(GraphicsDevice graphicsDevice, VertexDeclaration vertexDeclaration, int vertexCount, BufferUsage bufferUsage)
        : base(graphicsDevice)
    {
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        ArgumentNullException.ThrowIfNull(vertexDeclaration);
        if (vertexCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(vertexCount), "a vertex buffer needs at least one vertex");
        VertexCount = vertexCount;
        Data = new BufferData(vertexCount * vertexDeclaration.VertexStride);
    }

    /// <summary>How many vertices the buffer holds.</summary>
    public int VertexCount { get; }

    /// <summary>Writes <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data) where T : struct => SetData(0, data, 0, data?.Length ?? 0, Unsafe.SizeOf<T>());

    /// <summary>Writes a part of <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct =>
        SetData(0, data, startIndex, elementCount, Unsafe.SizeOf<T>());

    /// <summary>Writes a part of <paramref name="data"/> at <paramref name="offsetInBytes"/>, one element every <paramref name="vertexStride"/> bytes.</summary>
    public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
    {
        ThrowIfDisposed();
        Data.Copy(offsetInBytes, data, startIndex, elementCount, vertexStride);
    }
}
