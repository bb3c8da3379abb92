// A stand-in for FNA (the XNA 4.0 framework): the pixel layouts behind the plain renderer.
using System.Buffers.Binary;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Sizes and per-pixel conversions of the surface formats, so that a texture keeps its data in the layout
/// its format names (SetData keeps the bytes unchanged), Clear can fill a target of any colour
/// format, and SaveAsPng can turn any format into RGBA bytes.
/// </summary>
internal static class PixelFormats
{
    /// <summary>Whether the format is stored in 4x4 blocks.</summary>
    public static bool IsCompressed(SurfaceFormat format) =>
        format is SurfaceFormat.Dxt1 or SurfaceFormat.Dxt3 or SurfaceFormat.Dxt5;

    /// <summary>The bytes of one 4x4 block of a compressed format.</summary>
    public static int BlockBytes(SurfaceFormat format) => format == SurfaceFormat.Dxt1 ? 8 : 16;

    /// <summary>The bytes of one pixel of an uncompressed format.</summary>
    public static int PixelBytes(SurfaceFormat format) => format switch
    {
        SurfaceFormat.Alpha8 => 1,
        SurfaceFormat.Bgr565 or SurfaceFormat.Bgra5551 or SurfaceFormat.Bgra4444 or SurfaceFormat.NormalizedByte2
            or SurfaceFormat.HalfSingle => 2,
        SurfaceFormat.Vector2 or SurfaceFormat.Rgba64 or SurfaceFormat.HalfVector4 or SurfaceFormat.HdrBlendable => 8,
        SurfaceFormat.Vector4 => 16,
        SurfaceFormat.Dxt1 or SurfaceFormat.Dxt3 or SurfaceFormat.Dxt5 =>
            throw new ArgumentException($"{format} is stored in blocks, not pixels", nameof(format)),
        _ => 4,
    };

    /// <summary>The bytes of a width x height area (whole blocks for a compressed format).</summary>
    public static int Size(SurfaceFormat format, int width, int height) => IsCompressed(format)
        ? Math.Max(1, (width + 3) / 4) * Math.Max(1, (height + 3) / 4) * BlockBytes(format)
        : width * height * PixelBytes(format);

    /// <summary>The number of mip levels of a full chain down to 1x1.</summary>
    public static int FullChain(int width, int height, int depth = 1)
    {
        int levels = 1;
        for (int size = Math.Max(width, Math.Max(height, depth)); size > 1; size >>= 1)
            levels++;
        return levels;
    }

    /// <summary>One pixel of <paramref name="format"/> holding the colour (channels 0..1, R G B A).</summary>
    public static byte[] Encode(Vector4 c, SurfaceFormat format)
    {
        var pixel = new byte[PixelBytes(format)];
        Span<byte> p = pixel;
        switch (format)
        {
            case SurfaceFormat.Color:
                p[0] = UNorm8(c.X); p[1] = UNorm8(c.Y); p[2] = UNorm8(c.Z); p[3] = UNorm8(c.W);
                break;
            case SurfaceFormat.Bgr565:
                BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)(UNorm(c.X, 31) << 11 | UNorm(c.Y, 63) << 5 | UNorm(c.Z, 31)));
                break;
            case SurfaceFormat.Bgra5551:
                BinaryPrimitives.WriteUInt16LittleEndian(p,
                    (ushort)(UNorm(c.W, 1) << 15 | UNorm(c.X, 31) << 10 | UNorm(c.Y, 31) << 5 | UNorm(c.Z, 31)));
                break;
            case SurfaceFormat.Bgra4444:
                BinaryPrimitives.WriteUInt16LittleEndian(p,
                    (ushort)(UNorm(c.W, 15) << 12 | UNorm(c.X, 15) << 8 | UNorm(c.Y, 15) << 4 | UNorm(c.Z, 15)));
                break;
            case SurfaceFormat.NormalizedByte2:
                p[0] = SNorm8(c.X); p[1] = SNorm8(c.Y);
                break;
            case SurfaceFormat.NormalizedByte4:
                p[0] = SNorm8(c.X); p[1] = SNorm8(c.Y); p[2] = SNorm8(c.Z); p[3] = SNorm8(c.W);
                break;
            case SurfaceFormat.Rgba1010102:
                BinaryPrimitives.WriteUInt32LittleEndian(p,
                    UNorm(c.X, 1023) | UNorm(c.Y, 1023) << 10 | UNorm(c.Z, 1023) << 20 | UNorm(c.W, 3) << 30);
                break;
            case SurfaceFormat.Rg32:
                BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)UNorm(c.X, 65535));
                BinaryPrimitives.WriteUInt16LittleEndian(p[2..], (ushort)UNorm(c.Y, 65535));
                break;
            case SurfaceFormat.Rgba64:
                for (int i = 0; i < 4; i++)
                    BinaryPrimitives.WriteUInt16LittleEndian(p[(2 * i)..], (ushort)UNorm(Channel(c, i), 65535));
                break;
            case SurfaceFormat.Alpha8:
                p[0] = UNorm8(c.W);
                break;
            case SurfaceFormat.Single or SurfaceFormat.Vector2 or SurfaceFormat.Vector4:
                for (int i = 0; i < pixel.Length / 4; i++)
                    BinaryPrimitives.WriteSingleLittleEndian(p[(4 * i)..], Channel(c, i));
                break;
            case SurfaceFormat.HalfSingle or SurfaceFormat.HalfVector2 or SurfaceFormat.HalfVector4 or SurfaceFormat.HdrBlendable:
                for (int i = 0; i < pixel.Length / 2; i++)
                    BinaryPrimitives.WriteHalfLittleEndian(p[(2 * i)..], (Half)Channel(c, i));
                break;
        }
        return pixel;
    }

    /// <summary>The colour one pixel of <paramref name="format"/> holds (missing channels read 0, alpha 1).</summary>
    public static Vector4 Decode(ReadOnlySpan<byte> p, SurfaceFormat format)
    {
        switch (format)
        {
            case SurfaceFormat.Color:
                return new Vector4(p[0] / 255f, p[1] / 255f, p[2] / 255f, p[3] / 255f);
            case SurfaceFormat.Bgr565:
            {
                int v = BinaryPrimitives.ReadUInt16LittleEndian(p);
                return new Vector4((v >> 11) / 31f, ((v >> 5) & 63) / 63f, (v & 31) / 31f, 1f);
            }
            case SurfaceFormat.Bgra5551:
            {
                int v = BinaryPrimitives.ReadUInt16LittleEndian(p);
                return new Vector4(((v >> 10) & 31) / 31f, ((v >> 5) & 31) / 31f, (v & 31) / 31f, v >> 15);
            }
            case SurfaceFormat.Bgra4444:
            {
                int v = BinaryPrimitives.ReadUInt16LittleEndian(p);
                return new Vector4(((v >> 8) & 15) / 15f, ((v >> 4) & 15) / 15f, (v & 15) / 15f, (v >> 12) / 15f);
            }
            case SurfaceFormat.NormalizedByte2:
                return new Vector4((sbyte)p[0] / 127f, (sbyte)p[1] / 127f, 0f, 1f);
            case SurfaceFormat.NormalizedByte4:
                return new Vector4((sbyte)p[0] / 127f, (sbyte)p[1] / 127f, (sbyte)p[2] / 127f, (sbyte)p[3] / 127f);
            case SurfaceFormat.Rgba1010102:
            {
                uint v = BinaryPrimitives.ReadUInt32LittleEndian(p);
                return new Vector4((v & 1023) / 1023f, ((v >> 10) & 1023) / 1023f, ((v >> 20) & 1023) / 1023f, (v >> 30) / 3f);
            }
            case SurfaceFormat.Rg32:
                return new Vector4(BinaryPrimitives.ReadUInt16LittleEndian(p) / 65535f,
                    BinaryPrimitives.ReadUInt16LittleEndian(p[2..]) / 65535f, 0f, 1f);
            case SurfaceFormat.Rgba64:
                return new Vector4(BinaryPrimitives.ReadUInt16LittleEndian(p) / 65535f,
                    BinaryPrimitives.ReadUInt16LittleEndian(p[2..]) / 65535f, BinaryPrimitives.ReadUInt16LittleEndian(p[4..]) / 65535f,
                    BinaryPrimitives.ReadUInt16LittleEndian(p[6..]) / 65535f);
            case SurfaceFormat.Alpha8:
                return new Vector4(0f, 0f, 0f, p[0] / 255f);
            case SurfaceFormat.Single or SurfaceFormat.Vector2 or SurfaceFormat.Vector4:
            {
                var c = new Vector4(0f, 0f, 0f, 1f);
                for (int i = 0; i < p.Length / 4; i++)
                    SetChannel(ref c, i, BinaryPrimitives.ReadSingleLittleEndian(p[(4 * i)..]));
                return c;
            }
            default:
            {
                // The half-float formats.
                var c = new Vector4(0f, 0f, 0f, 1f);
                for (int i = 0; i < p.Length / 2; i++)
                    SetChannel(ref c, i, (float)BinaryPrimitives.ReadHalfLittleEndian(p[(2 * i)..]));
                return c;
            }
        }
    }

    /// <summary>A whole level as RGBA bytes, whatever its format (block formats are decompressed).</summary>
    public static byte[] ToRgba(SurfaceFormat format, byte[] data, int width, int height)
    {
        var rgba = new byte[width * height * 4];
        if (format == SurfaceFormat.Color)
        {
            Buffer.BlockCopy(data, 0, rgba, 0, rgba.Length);
            return rgba;
        }
        if (IsCompressed(format))
        {
            DxtDecoder.Decode(format, data, width, height, rgba);
            return rgba;
        }
        int size = PixelBytes(format);
        for (int i = 0; i < width * height; i++)
        {
            Vector4 c = Decode(data.AsSpan(i * size, size), format);
            rgba[4 * i] = UNorm8(c.X);
            rgba[4 * i + 1] = UNorm8(c.Y);
            rgba[4 * i + 2] = UNorm8(c.Z);
            rgba[4 * i + 3] = UNorm8(c.W);
        }
        return rgba;
    }

    private static float Channel(Vector4 c, int index) => index switch { 0 => c.X, 1 => c.Y, 2 => c.Z, _ => c.W };

    private static void SetChannel(ref Vector4 c, int index, float value)
    {
        switch (index)
        {
            case 0: c.X = value; break;
            case 1: c.Y = value; break;
            case 2: c.Z = value; break;
            default: c.W = value; break;
        }
    }

    private static uint UNorm(float value, uint max) => (uint)MathF.Round(Math.Clamp(value, 0f, 1f) * max);

    private static byte UNorm8(float value) => (byte)UNorm(value, 255);

    private static byte SNorm8(float value) => (byte)(sbyte)MathF.Round(Math.Clamp(value, -1f, 1f) * 127f);
}
