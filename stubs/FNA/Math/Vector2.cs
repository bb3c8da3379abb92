// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
using System.Diagnostics;

namespace Microsoft.Xna.Framework;

/// <summary>XNA's two-component float vector (public fields X, Y).</summary>
[DebuggerDisplay("{X}, {Y}")]
public struct Vector2 : IEquatable<Vector2>
{
    /// <summary>The first component.</summary>
    public float X;

    /// <summary>The second component.</summary>
    public float Y;

    /// <summary>(0, 0).</summary>
    public static Vector2 Zero => default;

    /// <summary>(1, 1).</summary>
    public static Vector2 One => new(1f);

    /// <summary>A vector from its two components.</summary>
    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    /// <summary>A vector with both components set to <paramref name="value"/>.</summary>
    public Vector2(float value)
    {
        X = value;
        Y = value;
    }

    /// <summary>The Euclidean length.</summary>
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);

    /// <summary>The vector scaled to unit length (NaN for a zero vector, as XNA gives).</summary>
    public static Vector2 Normalize(Vector2 value) => value / value.Length();

    /// <summary>Component-wise sum.</summary>
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);

    /// <summary>Component-wise difference.</summary>
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);

    /// <summary>Negation.</summary>
    public static Vector2 operator -(Vector2 value) => new(-value.X, -value.Y);

    /// <summary>Scaling by a factor.</summary>
    public static Vector2 operator *(Vector2 value, float scale) => new(value.X * scale, value.Y * scale);

    /// <summary>Scaling by a factor.</summary>
    public static Vector2 operator *(float scale, Vector2 value) => new(value.X * scale, value.Y * scale);

    /// <summary>Component-wise quotient.</summary>
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);

    /// <summary>Division by a scalar.</summary>
    public static Vector2 operator /(Vector2 value, float divider) => new(value.X / divider, value.Y / divider);

    /// <summary>Exact component equality.</summary>
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;

    /// <summary>Any component differs.</summary>
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Vector2 other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vector2 other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    /// <summary>XNA's text form, {X:.. Y:..}.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y}}}";
}
