// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>
/// XNA's 32-bit colour: four bytes R, G, B, A in that order in memory (the packed value has R in its low
/// byte), so an array of colours is laid out as RGBA pixels.
/// </summary>
public struct Color : IEquatable<Color>
{
    /// <summary>The packed value: R | G &lt;&lt; 8 | B &lt;&lt; 16 | A &lt;&lt; 24.</summary>
    public uint PackedValue;

    /// <summary>Opaque black.</summary>
    public static Color Black => new(0, 0, 0, 255);

    /// <summary>Opaque white.</summary>
    public static Color White => new(255, 255, 255, 255);

    /// <summary>Fully transparent black (XNA 4.0 colours are premultiplied).</summary>
    public static Color Transparent => new(0, 0, 0, 0);

    /// <summary>A colour from its four bytes.</summary>
    public Color(byte r, byte g, byte b, byte alpha) => PackedValue = r | (uint)g << 8 | (uint)b << 16 | (uint)alpha << 24;

    /// <summary>An opaque colour from integer channels, each clamped to 0..255.</summary>
    public Color(int r, int g, int b)
        : this((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), 255)
    {
    }

    /// <summary>An opaque colour from channels in 0..1, clamped and rounded to bytes as XNA packs them.</summary>
    public Color(float r, float g, float b) : this(ToByte(r), ToByte(g), ToByte(b), 255)
    {
    }

    /// <summary>The red byte.</summary>
    public byte R
    {
        readonly get => (byte)PackedValue;
        set => PackedValue = (PackedValue & 0xFFFFFF00) | value;
    }

    /// <summary>The green byte.</summary>
    public byte G
    {
        readonly get => (byte)(PackedValue >> 8);
        set => PackedValue = (PackedValue & 0xFFFF00FF) | (uint)value << 8;
    }

    /// <summary>The blue byte.</summary>
    public byte B
    {
        readonly get => (byte)(PackedValue >> 16);
        set => PackedValue = (PackedValue & 0xFF00FFFF) | (uint)value << 16;
    }

    /// <summary>The alpha byte.</summary>
    public byte A
    {
        readonly get => (byte)(PackedValue >> 24);
        set => PackedValue = (PackedValue & 0x00FFFFFF) | (uint)value << 24;
    }

    /// <summary>The colour as four floats in 0..1 (R, G, B, A).</summary>
    public readonly Vector4 ToVector4() => new(R / 255f, G / 255f, B / 255f, A / 255f);

    /// <summary>Every channel, alpha included, scaled by <paramref name="scale"/> and clamped to 0..255.</summary>
    public static Color operator *(Color value, float scale) =>
        new(Scale(value.R, scale), Scale(value.G, scale), Scale(value.B, scale), Scale(value.A, scale));

    /// <inheritdoc/>
    public readonly bool Equals(Color other) => PackedValue == other.PackedValue;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);

    /// <inheritdoc/>
    public override readonly int GetHashCode() => PackedValue.GetHashCode();

    /// <summary>XNA's text form, {R:.. G:.. B:.. A:..}.</summary>
    public override readonly string ToString() => $"{{R:{R} G:{G} B:{B} A:{A}}}";

    private static byte ToByte(float channel) => (byte)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f);

    private static byte Scale(byte channel, float scale) => (byte)Math.Clamp((int)(channel * scale), 0, 255);
}
