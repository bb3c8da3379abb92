// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's plane: the points p with Dot(Normal, p) + D = 0.</summary>
public struct Plane : IEquatable<Plane>
{
    /// <summary>The plane's normal.</summary>
    public Vector3 Normal;

    /// <summary>The distance term: minus the distance from the origin along the normal.</summary>
    public float D;

    /// <summary>A plane from its normal and distance term.</summary>
    public Plane(Vector3 normal, float d)
    {
        Normal = normal;
        D = d;
    }

    /// <summary>The signed distance of a point (for a unit normal): positive on the side the normal points to.</summary>
    public readonly float DotCoordinate(Vector3 value) => Vector3.Dot(Normal, value) + D;

    /// <summary>Same normal and distance.</summary>
    public static bool operator ==(Plane a, Plane b) => a.Normal == b.Normal && a.D == b.D;

    /// <summary>Different normal or distance.</summary>
    public static bool operator !=(Plane a, Plane b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Plane other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Plane other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(Normal, D);
}
