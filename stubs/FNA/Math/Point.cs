// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's integer 2D point (public fields X, Y), used for pixel positions.</summary>
public struct Point : IEquatable<Point>
{
    /// <summary>The horizontal coordinate.</summary>
    public int X;

    /// <summary>The vertical coordinate.</summary>
    public int Y;

    /// <summary>(0, 0).</summary>
    public static Point Zero => default;

    /// <summary>A point from its coordinates.</summary>
    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    /// <summary>Same coordinates.</summary>
    public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y;

    /// <summary>Different coordinates.</summary>
    public static bool operator !=(Point a, Point b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Point other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Point other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    /// <summary>XNA's text form, {X:.. Y:..}.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y}}}";
}
