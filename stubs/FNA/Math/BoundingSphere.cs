// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's sphere: a centre and a radius.</summary>
public struct BoundingSphere : IEquatable<BoundingSphere>
{
    /// <summary>The centre.</summary>
    public Vector3 Center;

    /// <summary>The radius.</summary>
    public float Radius;

    /// <summary>A sphere from its centre and radius; a negative radius is refused, as XNA does.</summary>
    public BoundingSphere(Vector3 center, float radius)
    {
        if (radius < 0f)
            throw new ArgumentException("the radius is negative", nameof(radius));
        Center = center;
        Radius = radius;
    }

    /// <summary>
    /// The smallest sphere holding both: one of them when it holds the other, otherwise the sphere spanning
    /// their far sides along the line between the centres.
    /// </summary>
    public static BoundingSphere CreateMerged(BoundingSphere original, BoundingSphere additional)
    {
        Vector3 between = additional.Center - original.Center;
        float distance = between.Length();
        float r1 = original.Radius, r2 = additional.Radius;
        if (r1 + r2 >= distance)
        {
            if (r1 - r2 >= distance)
                return original;
            if (r2 - r1 >= distance)
                return additional;
        }
        Vector3 direction = between * (1f / distance);
        float low = MathF.Min(-r1, distance - r2);
        float radius = (MathF.Max(r1, distance + r2) - low) * 0.5f;
        return new BoundingSphere(original.Center + direction * (radius + low), radius);
    }

    /// <summary>Same centre and radius.</summary>
    public static bool operator ==(BoundingSphere a, BoundingSphere b) => a.Center == b.Center && a.Radius == b.Radius;

    /// <summary>Different centre or radius.</summary>
    public static bool operator !=(BoundingSphere a, BoundingSphere b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(BoundingSphere other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is BoundingSphere other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(Center, Radius);

    /// <summary>XNA's text form.</summary>
    public override readonly string ToString() => $"{{Center:{Center} Radius:{Radius}}}";
}
