// A stand-in for FNA (the XNA 4.0 framework): the storage behind vertex and index buffers.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The bytes of a vertex or index buffer, with XNA's strided SetData into them.</summary>
internal sealed class BufferData
{
    /// <summary>A buffer of <paramref name="size"/> zero bytes.</summary>
    public BufferData(int size) => Bytes = new byte[size];

    /// <summary>The buffer's contents.</summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// Copies elements [startIndex, startIndex + elementCount) of <paramref name="data"/> in, the first
    /// at <paramref name="offsetInBytes"/> and each next one <paramref name="stride"/> bytes on (0: packed).
    /// </summary>
    public void Copy<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int stride) where T : struct
    {
        Span<T> elements = ElementSpan(data, startIndex, elementCount);
        int size = Unsafe.SizeOf<T>();
        stride = stride == 0 ? size : stride;
        if (stride < size)
            throw new ArgumentOutOfRangeException(nameof(stride), "the stride is smaller than one element");
        if (offsetInBytes < 0 || (elementCount > 0 && offsetInBytes + (elementCount - 1) * stride + size > Bytes.Length))
            throw new InvalidOperationException("the data runs past the end of the buffer");
        for (int i = 0; i < elementCount; i++)
        {
            MemoryMarshal.AsBytes(elements.Slice(i, 1)).CopyTo(Bytes.AsSpan(offsetInBytes + i * stride, size));
        }
    }

    private static Span<T> ElementSpan<T>(T[] data, int startIndex, int elementCount) where T : struct
    {
        ArgumentNullException.ThrowIfNull(data);
        if (startIndex < 0 || elementCount < 0 || startIndex + elementCount > data.Length)
            throw new ArgumentOutOfRangeException(nameof(elementCount), "the elements run past the end of the array");
        return data.AsSpan(startIndex, elementCount);
    }
}
