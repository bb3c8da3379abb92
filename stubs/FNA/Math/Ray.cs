// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls, with XNA's results.
namespace Microsoft.Xna.Framework;

/// <summary>XNA's ray: a start and a direction (not necessarily of unit length).</summary>
public struct Ray : IEquatable<Ray>
{
    /// <summary>Where the ray starts.</summary>
    public Vector3 Position;

    /// <summary>Where it goes; distances it reports are in multiples of this vector.</summary>
    public Vector3 Direction;

    /// <summary>A ray from its start and direction.</summary>
    public Ray(Vector3 position, Vector3 direction)
    {
        Position = position;
        Direction = direction;
    }

    /// <summary>
    /// How far along the ray (in multiples of Direction) it meets the plane, or null when it runs parallel
    /// to it or the plane lies behind the start (a start just behind counts as 0), as XNA gives.
    /// </summary>
    public readonly float? Intersects(Plane plane)
    {
        float along = Vector3.Dot(Direction, plane.Normal);
        if (MathF.Abs(along) < 1e-5f)
            return null;
        float distance = (-plane.D - Vector3.Dot(plane.Normal, Position)) / along;
        if (distance < 0f)
        {
            if (distance < -1e-5f)
                return null;
            distance = 0f;
        }
        return distance;
    }

    /// <summary>Same start and direction.</summary>
    public static bool operator ==(Ray a, Ray b) => a.Position == b.Position && a.Direction == b.Direction;

    /// <summary>Different start or direction.</summary>
    public static bool operator !=(Ray a, Ray b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(Ray other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Ray other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(Position, Direction);
}
