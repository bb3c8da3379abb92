// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A buffer of vertices of one layout; it keeps their bytes, so SetData then GetData gives them back.</summary>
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
        VertexDeclaration = vertexDeclaration;
        VertexCount = vertexCount;
        BufferUsage = bufferUsage;
        Data = new BufferData(vertexCount * vertexDeclaration.VertexStride);
    }

    /// <summary>The layout of each vertex.</summary>
    public VertexDeclaration VertexDeclaration { get; }

    /// <summary>How many vertices the buffer holds.</summary>
    public int VertexCount { get; }

    /// <summary>How the buffer is used.</summary>
    public BufferUsage BufferUsage { get; }

    /// <summary>Writes <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data) where T : struct => SetData(0, data, 0, data?.Length ?? 0, Unsafe.SizeOf<T>());

    /// <summary>Writes a part of <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct =>
        SetData(0, data, startIndex, elementCount, Unsafe.SizeOf<T>());

    /// <summary>Writes a part of <paramref name="data"/> at <paramref name="offsetInBytes"/>, one element every <paramref name="vertexStride"/> bytes.</summary>
    public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
    {
        ThrowIfDisposed();
        Data.Copy(offsetInBytes, data, startIndex, elementCount, vertexStride, write: true);
    }

    /// <summary>Reads the buffer from its start into <paramref name="data"/>.</summary>
    public void GetData<T>(T[] data) where T : struct => GetData(0, data, 0, data?.Length ?? 0, Unsafe.SizeOf<T>());

    /// <summary>Reads from <paramref name="offsetInBytes"/>, one element every <paramref name="vertexStride"/> bytes.</summary>
    public void GetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride) where T : struct
    {
        ThrowIfDisposed();
        Data.Copy(offsetInBytes, data, startIndex, elementCount, vertexStride, write: false);
    }
}
