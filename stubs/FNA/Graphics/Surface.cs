// A stand-in for FNA (the XNA 4.0 framework): the pixel storage behind the plain renderer.
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// One 2D image of a texture (a mip level, a cube face's level, a volume's slice) kept as the bytes of its
/// format, so that SetData and GetBackBufferData move bytes in and out unchanged and Clear can fill it.
/// </summary>
internal sealed class Surface
{
    /// <summary>An image of <paramref name="width"/> x <paramref name="height"/>, all bytes zero.</summary>
    public Surface(int width, int height, SurfaceFormat format)
    {
        Width = width;
        Height = height;
        Format = format;
        Data = new byte[PixelFormats.Size(format, width, height)];
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }

    /// <summary>The layout of <see cref="Data"/>.</summary>
    public SurfaceFormat Format { get; }

    /// <summary>The pixels, row after row (block row after block row when compressed).</summary>
    public byte[] Data { get; }

    /// <summary>Writes <paramref name="elementCount"/> elements from <paramref name="startIndex"/> into the area (all of it when null).</summary>
    public void Write<T>(Rectangle? area, T[] data, int startIndex, int elementCount) where T : struct =>
        Copy(area, Elements(data, startIndex, elementCount), toSurface: true);

    /// <summary>Reads the area (all of it when null) into <paramref name="elementCount"/> elements from <paramref name="startIndex"/>.</summary>
    public void Read<T>(Rectangle? area, T[] data, int startIndex, int elementCount) where T : struct =>
        Copy(area, Elements(data, startIndex, elementCount), toSurface: false);

    /// <summary>Sets every pixel to <paramref name="pixel"/> (one pixel of the format).</summary>
    public void Fill(ReadOnlySpan<byte> pixel)
    {
        // The common 4- and 8-byte pixels fill as whole words; a clear happens several times a frame.
        if (pixel.Length == 4)
            MemoryMarshal.Cast<byte, uint>(Data.AsSpan()).Fill(MemoryMarshal.Read<uint>(pixel));
        else if (pixel.Length == 8)
            MemoryMarshal.Cast<byte, ulong>(Data.AsSpan()).Fill(MemoryMarshal.Read<ulong>(pixel));
        else
            for (int at = 0; at + pixel.Length <= Data.Length; at += pixel.Length)
                pixel.CopyTo(Data.AsSpan(at));
    }

    /// <summary>The bytes of elements [start, start + count) of <paramref name="data"/>, range-checked.</summary>
    internal static Span<byte> Elements<T>(T[] data, int startIndex, int elementCount) where T : struct
    {
        ArgumentNullException.ThrowIfNull(data);
        if (startIndex < 0 || elementCount < 0 || startIndex + elementCount > data.Length)
            throw new ArgumentOutOfRangeException(nameof(elementCount), "the elements run past the end of the array");
        return MemoryMarshal.AsBytes(data.AsSpan(startIndex, elementCount));
    }

    private void Copy(Rectangle? area, Span<byte> bytes, bool toSurface)
    {
        Rectangle r = area ?? new Rectangle(0, 0, Width, Height);
        if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 || r.Right > Width || r.Bottom > Height)
            throw new ArgumentException("the rectangle lies outside the texture", nameof(area));

        // Compressed formats move whole 4x4 blocks: rows are block rows, columns block columns.
        bool blocks = PixelFormats.IsCompressed(Format);
        int unit = blocks ? PixelFormats.BlockBytes(Format) : PixelFormats.PixelBytes(Format);
        int cell = blocks ? 4 : 1;
        int stride = (blocks ? Math.Max(1, (Width + 3) / 4) : Width) * unit;
        int left = r.X / cell, top = r.Y / cell;
        int rowBytes = Math.Max(1, (r.Width + cell - 1) / cell) * unit, rows = Math.Max(1, (r.Height + cell - 1) / cell);
        if (bytes.Length != rowBytes * rows)
            throw new ArgumentException(
                $"the data holds {bytes.Length} bytes where the area of the texture holds {rowBytes * rows}", nameof(bytes));
        for (int row = 0; row < rows; row++)
        {
            Span<byte> inSurface = Data.AsSpan((top + row) * stride + left * unit, rowBytes);
            Span<byte> inData = bytes.Slice(row * rowBytes, rowBytes);
            if (toSurface)
                inData.CopyTo(inSurface);
            else
                inSurface.CopyTo(inData);
        }
    }
}
