// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The area of the render target that draws map to: the stand-in keeps its size.</summary>
public struct Viewport
{
    /// <summary>An area of the target; its corner is not kept.</summary>
    public Viewport(int x, int y, int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Width over height (0 when either is 0, as XNA gives).</summary>
    public readonly float AspectRatio => Width == 0 || Height == 0 ? 0f : (float)Width / Height;
}
