// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
using System.Diagnostics;

namespace Microsoft.Xna.Framework;

/// <summary>
/// XNA's three-component float vector (public fields X, Y, Z). XNA is right-handed with Forward = -Z;
/// transforms treat the vector as a row vector on the left of the matrix.
/// </summary>
[DebuggerDisplay("{X}, {Y}, {Z}")]
public struct Vector3 : IEquatable<Vector3>
{
    /// <summary>The first component.</summary>
    public float X;

    /// <summary>The second component.</summary>
    public float Y;

    /// <summary>The third component.</summary>
    public float Z;

    /// <summary>(0, 0, 0).</summary>
    public static Vector3 Zero => default;

    /// <summary>(1, 1, 1).</summary>
    public static Vector3 One => new(1f);

    /// <summary>(1, 0, 0).</summary>
    public static Vector3 UnitX => new(1f, 0f, 0f);

    /// <summary>(0, 1, 0).</summary>
    public static Vector3 Up => new(0f, 1f, 0f);

    /// <summary>(0, -1, 0).</summary>
    public static Vector3 Down => new(0f, -1f, 0f);

    /// <summary>(1, 0, 0).</summary>
    public static Vector3 Right => new(1f, 0f, 0f);

    /// <summary>(-1, 0, 0).</summary>
    public static Vector3 Left => new(-1f, 0f, 0f);

    /// <summary>(0, 0, -1): XNA looks down -Z.</summary>
    public static Vector3 Forward => new(0f, 0f, -1f);

    /// <summary>(0, 0, 1).</summary>
    public static Vector3 Backward => new(0f, 0f, 1f);

    /// <summary>A vector from its three components.</summary>
    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>A vector with every component set to <paramref name="value"/>.</summary>
    public Vector3(float value)
    {
        X = value;
        Y = value;
        Z = value;
    }

    /// <summary>The Euclidean length.</summary>
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The squared length (no square root).</summary>
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;

    /// <summary>The vector scaled to unit length (NaN for a zero vector, as XNA gives).</summary>
    public static Vector3 Normalize(Vector3 value) => value / value.Length();

    /// <summary>The dot product.</summary>
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>The cross product (right-handed).</summary>
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    /// <summary>The distance between two points.</summary>
    public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();

    /// <summary>The squared distance between two points.</summary>
    public static float DistanceSquared(Vector3 a, Vector3 b) => (a - b).LengthSquared();

    /// <summary>Linear interpolation between two vectors.</summary>
    public static Vector3 Lerp(Vector3 a, Vector3 b, float amount) => a + (b - a) * amount;

    /// <summary>Each component clamped between <paramref name="min"/> and <paramref name="max"/>.</summary>
    public static Vector3 Clamp(Vector3 value, Vector3 min, Vector3 max) =>
        new(MathHelper.Clamp(value.X, min.X, max.X), MathHelper.Clamp(value.Y, min.Y, max.Y),
            MathHelper.Clamp(value.Z, min.Z, max.Z));

    /// <summary>The component-wise minimum.</summary>
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));

    /// <summary>The component-wise maximum.</summary>
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));

    /// <summary>The point transformed by a matrix (row vector, w = 1, no perspective divide, as XNA does).</summary>
    public static Vector3 Transform(Vector3 position, Matrix matrix) =>
        new(position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
            position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
            position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);

    /// <summary>The vector rotated by a quaternion.</summary>
    public static Vector3 Transform(Vector3 value, Quaternion rotation) =>
        From(System.Numerics.Vector3.Transform(value.ToNumerics(), rotation.ToNumerics()));

    /// <summary>Transforms every point of <paramref name="source"/> into <paramref name="destination"/>.</summary>
    public static void Transform(Vector3[] source, ref Matrix matrix, Vector3[] destination)
    {
        if (destination.Length < source.Length)
            throw new ArgumentException("destination is smaller than source", nameof(destination));
        for (int i = 0; i < source.Length; i++)
            destination[i] = Transform(source[i], matrix);
    }

    /// <summary>The direction transformed by a matrix (rotation and scale only, no translation).</summary>
    public static Vector3 TransformNormal(Vector3 normal, Matrix matrix) =>
        new(normal.X * matrix.M11 + normal.Y * matrix.M21 + normal.Z * matrix.M31,
            normal.X * matrix.M12 + normal.Y * matrix.M22 + normal.Z * matrix.M32,
            normal.X * matrix.M13 + normal.Y * matrix.M23 + normal.Z * matrix.M33);

    /// <summary>Component-wise sum.</summary>
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    /// <summary>Component-wise difference.</summary>
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>Negation.</summary>
    public static Vector3 operator -(Vector3 value) => new(-value.X, -value.Y, -value.Z);

    /// <summary>Component-wise product.</summary>
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

    /// <summary>Scaling by a factor.</summary>
    public static Vector3 operator *(Vector3 value, float scale) => new(value.X * scale, value.Y * scale, value.Z * scale);

    /// <summary>Division by a scalar.</summary>
    public static Vector3 operator /(Vector3 value, float divider) =>
        new(value.X / divider, value.Y / divider, value.Z / divider);

    /// <summary>Exact component equality.</summary>
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

    /// <summary>Any component differs.</summary>
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    /// <summary>The same vector as System.Numerics holds it; the stand-in lets System.Numerics do its math.</summary>
    internal readonly System.Numerics.Vector3 ToNumerics() => new(X, Y, Z);

    /// <summary>A System.Numerics vector as XNA's.</summary>
    internal static Vector3 From(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <inheritdoc/>
    public readonly bool Equals(Vector3 other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vector3 other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    /// <summary>XNA's text form, {X:.. Y:.. Z:..}.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Z:{Z}}}";
}
