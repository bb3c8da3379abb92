// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A screen resolution a display can show.</summary>
public sealed class DisplayMode
{
    /// <summary>A mode of <paramref name="width"/> x <paramref name="height"/>.</summary>
    public DisplayMode(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }
}
