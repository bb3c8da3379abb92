// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.CompilerServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A buffer of 16- or 32-bit indices; it keeps the bytes SetData writes.</summary>
public class IndexBuffer : GraphicsResource
{
    internal readonly BufferData Data;

    /// <summary>A buffer for <paramref name="indexCount"/> indices of <paramref name="indexElementSize"/>.</summary>
    public IndexBuffer(GraphicsDevice graphicsDevice, IndexElementSize indexElementSize, int indexCount, BufferUsage usage)
        : base(graphicsDevice)
    {
        ArgumentNullException.ThrowIfNull(graphicsDevice);
        if (indexCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(indexCount), "an index buffer needs at least one index");
        IndexCount = indexCount;
        Data = new BufferData(indexCount * (indexElementSize == IndexElementSize.SixteenBits ? 2 : 4));
    }

    /// <summary>How many indices the buffer holds.</summary>
    public int IndexCount { get; }

    /// <summary>Writes <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data) where T : struct => SetData(0, data, 0, data?.Length ?? 0);

    /// <summary>Writes a part of <paramref name="data"/> from the start of the buffer.</summary>
    public void SetData<T>(T[] data, int startIndex, int elementCount) where T : struct =>
        SetData(0, data, startIndex, elementCount);

    /// <summary>Writes a part of <paramref name="data"/> at <paramref name="offsetInBytes"/>.</summary>
    public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount) where T : struct
    {
        ThrowIfDisposed();
        Data.Copy(offsetInBytes, data, startIndex, elementCount, Unsafe.SizeOf<T>());
    }
}
