// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A screen resolution and format a display can show.</summary>
public sealed class DisplayMode
{
    /// <summary>A mode of <paramref name="width"/> x <paramref name="height"/> in <paramref name="format"/>.</summary>
    public DisplayMode(int width, int height, SurfaceFormat format)
    {
        Width = width;
        Height = height;
        Format = format;
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }

    /// <summary>The pixel format.</summary>
    public SurfaceFormat Format { get; }

    /// <summary>XNA's text form.</summary>
    public override string ToString() => $"{{Width:{Width} Height:{Height} Format:{Format}}}";
}
