// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
using System.Diagnostics;

namespace Microsoft.Xna.Framework;

/// <summary>XNA's four-component float vector (public fields X, Y, Z, W).</summary>
[DebuggerDisplay("{X}, {Y}, {Z}, {W}")]
public struct Vector4 : IEquatable<Vector4>
{
    /// <summary>The first component.</summary>
    public float X;

    /// <summary>The second component.</summary>
    public float Y;

    /// <summary>The third component.</summary>
    public float Z;

    /// <summary>The fourth component.</summary>
    public float W;

    /// <summary>(0, 0, 0, 0).</summary>
    public static Vector4 Zero => default;

    /// <summary>(1, 1, 1, 1).</summary>
    public static Vector4 One => new(1f);

    /// <summary>A vector from its four components.</summary>
    public Vector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>A vector with every component set to <paramref name="value"/>.</summary>
    public Vector4(float value)
    {
        X = value;
        Y = value;
        Z = value;
        W = value;
    }

    /// <summary>A vector from a three-component vector and a W.</summary>
    public Vector4(Vector3 value, float w)
    {
        X = value.X;
        Y = value.Y;
        Z = value.Z;
        W = w;
    }

    /// <summary>The vector transformed by a matrix (row vector on the left).</summary>
    public static Vector4 Transform(Vector4 vector, Matrix matrix) =>
        new(vector.X * matrix.M11 + vector.Y * matrix.M21 + vector.Z * matrix.M31 + vector.W * matrix.M41,
            vector.X * matrix.M12 + vector.Y * matrix.M22 + vector.Z * matrix.M32 + vector.W * matrix.M42,
            vector.X * matrix.M13 + vector.Y * matrix.M23 + vector.Z * matrix.M33 + vector.W * matrix.M43,
            vector.X * matrix.M14 + vector.Y * matrix.M24 + vector.Z * matrix.M34 + vector.W * matrix.M44);

    /// <summary>Component-wise product.</summary>
    public static Vector4 operator *(Vector4 a, Vector4 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);

    /// <summary>Scaling by a factor.</summary>
    public static Vector4 operator *(Vector4 value, float scale) =>
        new(value.X * scale, value.Y * scale, value.Z * scale, value.W * scale);

    /// <summary>Scaling by a factor.</summary>
    public static Vector4 operator *(float scale, Vector4 value) => value * scale;

    /// <summary>Exact component equality.</summary>
    public static bool operator ==(Vector4 a, Vector4 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;

    /// <summary>Any component differs.</summary>
    public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Vector4 other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vector4 other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    /// <summary>XNA's text form, {X:.. Y:.. Z:.. W:..}.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Z:{Z} W:{W}}}";
}
