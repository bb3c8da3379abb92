// A stand-in for FNA (the XNA 4.0 framework): the pixel layouts behind the plain renderer.
using System.Buffers.Binary;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Turns DXT1/3/5 blocks into RGBA bytes, so that a compressed texture can still be saved as a PNG. Each
/// 4x4 block holds two RGB565 end colours and 2-bit indices into the palette they span; DXT3 adds 4-bit
/// alphas, DXT5 two end alphas and 3-bit indices into theirs.
/// </summary>
internal static class DxtDecoder
{
    /// <summary>Decodes a whole level of <paramref name="width"/> x <paramref name="height"/> into <paramref name="rgba"/>.</summary>
    public static void Decode(SurfaceFormat format, byte[] data, int width, int height, byte[] rgba)
    {
        int blocksWide = Math.Max(1, (width + 3) / 4), blockBytes = PixelFormats.BlockBytes(format);
        Span<byte> alphas = stackalloc byte[16];
        Span<uint> palette = stackalloc uint[4];
        for (int by = 0; by < Math.Max(1, (height + 3) / 4); by++)
        for (int bx = 0; bx < blocksWide; bx++)
        {
            ReadOnlySpan<byte> block = data.AsSpan((by * blocksWide + bx) * blockBytes, blockBytes);
            ReadOnlySpan<byte> colour = format == SurfaceFormat.Dxt1 ? block : block[8..];
            Alphas(format, block, alphas);
            Palette(colour, format == SurfaceFormat.Dxt1, palette);
            uint indices = BinaryPrimitives.ReadUInt32LittleEndian(colour[4..]);
            for (int i = 0; i < 16; i++)
            {
                int x = bx * 4 + (i & 3), y = by * 4 + (i >> 2);
                if (x >= width || y >= height)
                    continue;
                uint rgb = palette[(int)(indices >> (2 * i)) & 3];
                int at = (y * width + x) * 4;
                rgba[at] = (byte)rgb;
                rgba[at + 1] = (byte)(rgb >> 8);
                rgba[at + 2] = (byte)(rgb >> 16);
                // DXT1 keeps its 1-bit alpha in the palette's top byte.
                rgba[at + 3] = format == SurfaceFormat.Dxt1 ? (byte)(rgb >> 24) : alphas[i];
            }
        }
    }

    private static void Palette(ReadOnlySpan<byte> colour, bool dxt1, Span<uint> palette)
    {
        ushort c0 = BinaryPrimitives.ReadUInt16LittleEndian(colour), c1 = BinaryPrimitives.ReadUInt16LittleEndian(colour[2..]);
        (int r0, int g0, int b0) = Expand(c0);
        (int r1, int g1, int b1) = Expand(c1);
        palette[0] = Pack(r0, g0, b0, 255);
        palette[1] = Pack(r1, g1, b1, 255);
        if (c0 > c1 || !dxt1)
        {
            palette[2] = Pack((2 * r0 + r1) / 3, (2 * g0 + g1) / 3, (2 * b0 + b1) / 3, 255);
            palette[3] = Pack((r0 + 2 * r1) / 3, (g0 + 2 * g1) / 3, (b0 + 2 * b1) / 3, 255);
        }
        else
        {
            // DXT1's three-colour mode: the midpoint, and transparent black.
            palette[2] = Pack((r0 + r1) / 2, (g0 + g1) / 2, (b0 + b1) / 2, 255);
            palette[3] = 0;
        }
    }

    private static void Alphas(SurfaceFormat format, ReadOnlySpan<byte> block, Span<byte> alphas)
    {
        if (format == SurfaceFormat.Dxt3)
        {
            for (int i = 0; i < 16; i++)
                alphas[i] = (byte)(((block[i / 2] >> (4 * (i & 1))) & 15) * 17);
        }
        else if (format == SurfaceFormat.Dxt5)
        {
            int a0 = block[0], a1 = block[1];
            ulong bits = 0;
            for (int i = 0; i < 6; i++)
                bits |= (ulong)block[2 + i] << (8 * i);
            for (int i = 0; i < 16; i++)
            {
                int code = (int)(bits >> (3 * i)) & 7;
                alphas[i] = (byte)(code switch
                {
                    0 => a0,
                    1 => a1,
                    _ when a0 > a1 => ((8 - code) * a0 + (code - 1) * a1) / 7,
                    6 => 0,
                    7 => 255,
                    _ => ((6 - code) * a0 + (code - 1) * a1) / 5,
                });
            }
        }
    }

    private static (int R, int G, int B) Expand(ushort c)
    {
        int r = c >> 11, g = (c >> 5) & 63, b = c & 31;
        return ((r << 3) | (r >> 2), (g << 2) | (g >> 4), (b << 3) | (b >> 2));
    }

    private static uint Pack(int r, int g, int b, int a) => (uint)(r | g << 8 | b << 16 | a << 24);
}
