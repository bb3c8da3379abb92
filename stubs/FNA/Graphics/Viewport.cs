// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The area of the render target that draws map to, and the depth range they use.</summary>
public struct Viewport
{
    /// <summary>An area with the full depth range 0..1.</summary>
    public Viewport(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        MinDepth = 0f;
        MaxDepth = 1f;
    }

    /// <summary>The left edge in pixels.</summary>
    public int X { get; set; }

    /// <summary>The top edge in pixels.</summary>
    public int Y { get; set; }

    /// <summary>The width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>The depth the near plane maps to.</summary>
    public float MinDepth { get; set; }

    /// <summary>The depth the far plane maps to.</summary>
    public float MaxDepth { get; set; }

    /// <summary>Width over height (0 when either is 0, as XNA gives).</summary>
    public readonly float AspectRatio => Width == 0 || Height == 0 ? 0f : (float)Width / Height;

    /// <summary>The area as a rectangle.</summary>
    public Rectangle Bounds
    {
        readonly get => new(X, Y, Width, Height);
        set { X = value.X; Y = value.Y; Width = value.Width; Height = value.Height; }
    }
}
