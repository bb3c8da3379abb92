// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
using System.Diagnostics;

namespace Microsoft.Xna.Framework;

/// <summary>XNA's rotation quaternion (public fields X, Y, Z, W); System.Numerics does the same math.</summary>
[DebuggerDisplay("{X}, {Y}, {Z}, {W}")]
public struct Quaternion : IEquatable<Quaternion>
{
    /// <summary>The X of the vector part.</summary>
    public float X;

    /// <summary>The Y of the vector part.</summary>
    public float Y;

    /// <summary>The Z of the vector part.</summary>
    public float Z;

    /// <summary>The scalar part.</summary>
    public float W;

    /// <summary>A quaternion from its four components.</summary>
    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>The squared length.</summary>
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;

    /// <summary>The quaternion scaled to unit length.</summary>
    public static Quaternion Normalize(Quaternion value) => From(System.Numerics.Quaternion.Normalize(value.ToNumerics()));

    /// <summary>The inverse rotation (conjugate over squared length).</summary>
    public static Quaternion Inverse(Quaternion value) => From(System.Numerics.Quaternion.Inverse(value.ToNumerics()));

    /// <summary>
    /// XNA's Lerp: a straight blend that takes the shorter way round (it flips the second quaternion
    /// when the dot product is negative), then normalizes.
    /// </summary>
    public static Quaternion Lerp(Quaternion a, Quaternion b, float amount) => From(System.Numerics.Quaternion.Lerp(a.ToNumerics(), b.ToNumerics(), amount));

    /// <summary>Exact component equality.</summary>
    public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;

    /// <summary>Any component differs.</summary>
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    /// <summary>The same quaternion as System.Numerics holds it; the stand-in lets System.Numerics do its math.</summary>
    internal readonly System.Numerics.Quaternion ToNumerics() => new(X, Y, Z, W);

    /// <summary>A System.Numerics quaternion as XNA's.</summary>
    internal static Quaternion From(System.Numerics.Quaternion value) => new(value.X, value.Y, value.Z, value.W);

    /// <inheritdoc/>
    public readonly bool Equals(Quaternion other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Quaternion other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    /// <summary>XNA's text form.</summary>
    public override readonly string ToString() => $"{{X:{X} Y:{Y} Z:{Z} W:{W}}}";
}
