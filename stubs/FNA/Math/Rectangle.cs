// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's integer rectangle: top-left corner X, Y and a size; the right and bottom edges are exclusive.</summary>
public struct Rectangle : IEquatable<Rectangle>
{
    /// <summary>The left edge.</summary>
    public int X;

    /// <summary>The top edge.</summary>
    public int Y;

    /// <summary>The width.</summary>
    public int Width;

    /// <summary>The height.</summary>
    public int Height;

    /// <summary>The all-zero rectangle.</summary>
    public static Rectangle Empty => default;

    /// <summary>A rectangle from its corner and size.</summary>
    public Rectangle(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>The left edge (X).</summary>
    public readonly int Left => X;

    /// <summary>The first column past the rectangle (X + Width).</summary>
    public readonly int Right => X + Width;

    /// <summary>The top edge (Y).</summary>
    public readonly int Top => Y;

    /// <summary>The first row past the rectangle (Y + Height).</summary>
    public readonly int Bottom => Y + Height;

    /// <summary>Whether every field is zero (XNA's test, not a zero-area test).</summary>
    public readonly bool IsEmpty => X == 0 && Y == 0 && Width == 0 && Height == 0;

    /// <summary>Whether the point lies inside (left and top inclusive, right and bottom exclusive).</summary>
    public readonly bool Contains(Point value) => X <= value.X && value.X < X + Width && Y <= value.Y && value.Y < Y + Height;

    /// <summary>Same corner and size.</summary>
    public static bool operator ==(Rectangle a, Rectangle b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    /// <summary>Different corner or size.</summary>
    public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Rectangle other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Rectangle other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

    /// <summary>XNA's text form.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Width:{Width} Height:{Height}}}";
}
