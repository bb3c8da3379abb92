// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's axis-aligned box, given by its lowest and highest corners.</summary>
public struct BoundingBox : IEquatable<BoundingBox>
{
    /// <summary>The lowest corner.</summary>
    public Vector3 Min;

    /// <summary>The highest corner.</summary>
    public Vector3 Max;

    /// <summary>A box from its two corners.</summary>
    public BoundingBox(Vector3 min, Vector3 max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>
    /// The eight corners in XNA's order: the near face (Z = Max.Z) top-left, top-right, bottom-right,
    /// bottom-left, then the far face (Z = Min.Z) the same way.
    /// </summary>
    public readonly Vector3[] GetCorners() =>
    [
        new(Min.X, Max.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Min.X, Min.Y, Max.Z),
        new(Min.X, Max.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Min.X, Min.Y, Min.Z),
    ];

    /// <summary>The smallest box holding every point; throws for no points, as XNA does.</summary>
    public static BoundingBox CreateFromPoints(IEnumerable<Vector3> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        bool any = false;
        foreach (Vector3 point in points)
        {
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
            any = true;
        }
        if (!any)
            throw new ArgumentException("no points to bound", nameof(points));
        return new BoundingBox(min, max);
    }

    /// <summary>The box that just holds a sphere.</summary>
    public static BoundingBox CreateFromSphere(BoundingSphere sphere) =>
        new(sphere.Center - new Vector3(sphere.Radius), sphere.Center + new Vector3(sphere.Radius));

    /// <summary>The smallest box holding both boxes.</summary>
    public static BoundingBox CreateMerged(BoundingBox original, BoundingBox additional) =>
        new(Vector3.Min(original.Min, additional.Min), Vector3.Max(original.Max, additional.Max));

    /// <summary>Same corners.</summary>
    public static bool operator ==(BoundingBox a, BoundingBox b) => a.Min == b.Min && a.Max == b.Max;

    /// <summary>Different corners.</summary>
    public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(BoundingBox other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is BoundingBox other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(Min, Max);

    /// <summary>XNA's text form.</summary>
    public override readonly string ToString() => $"{{Min:{Min} Max:{Max}}}";
}
