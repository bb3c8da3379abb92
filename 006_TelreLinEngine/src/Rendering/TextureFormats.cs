using Microsoft.Xna.Framework.Graphics;

using TelreLin.Content.Xna;

using System;
using System.IO;

namespace TelreLin.Engine.Rendering;

/// <summary>XNA's surface formats in FNA's terms, and their pixel order in FNA's.</summary>
public static class TextureFormats
{

    /// <summary>
    /// Only Color and the three DXT formats are accepted. Every other format throws.
    /// </summary>
    public static SurfaceFormat ToFna(SurfaceFormatXna31 format)
    {
        return format switch
        {
            SurfaceFormatXna31.Color => SurfaceFormat.Color,
            SurfaceFormatXna31.Dxt1 => SurfaceFormat.Dxt1,
            SurfaceFormatXna31.Dxt3 => SurfaceFormat.Dxt3,
            SurfaceFormatXna31.Dxt5 => SurfaceFormat.Dxt5,
            _ => throw new InvalidDataException($"texture format {format} is not supported"),
        };
    }

    /// <summary>
    /// The pixels in FNA's order: for 32-bit color the first and third byte of each pixel
    /// swap places; every other format is returned as it is.
    /// </summary>
    public static byte[] Pixels(SurfaceFormatXna31 format, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data, nameof(data));
        if (format != SurfaceFormatXna31.Color)
        {
            // The caller's own array comes back here, not a copy.
            return data;
        }
        // Cloning keeps trailing bytes that do not form a whole pixel. For example, with 10 bytes
        // two pixels are swapped and the last 2 bytes are kept unchanged.
        byte[] converted = (byte[])data.Clone();
        for (int i = 0; i + 3 < data.Length; i += 4)
        {
            converted[i] = data[i + 2];
            converted[i + 1] = data[i + 1];
            converted[i + 2] = data[i];
            converted[i + 3] = data[i + 3];
        }
        return converted;
    }
}
