using System.Numerics;

namespace TelreLin.Gameplay.Entities;

/// <summary>A straight run from <see cref="Origin"/> to <see cref="Origin"/> plus <see cref="Delta"/>.</summary>
/// <param name="Origin">Where the run starts.</param>
/// <param name="Delta">Where it ends, from there.</param>
public readonly record struct Segment(Vector3 Origin, Vector3 Delta)
{
    /// <summary>The run between two points.</summary>
    /// <param name="from">Where it starts.</param>
    /// <param name="to">Where it ends.</param>
    /// <returns>The run from <paramref name="from"/> to <paramref name="to"/>.</returns>
    public static Segment Between(Vector3 from, Vector3 to) => new(from, to - from);

    /// <summary>The point a fraction of the way along, out of 0-1.</summary>
    /// <param name="t">The fraction.</param>
    /// <returns>The point.</returns>
    public Vector3 At(float t) => Origin + t * Delta;

    /// <summary>The closest points of two runs - the squared distance between them, and both fractions.</summary>
    /// <param name="a">The first run.</param>
    /// <param name="b">The second run.</param>
    /// <param name="s">Where along <paramref name="a"/> that is, out of 0-1.</param>
    /// <param name="t">Where along <paramref name="b"/>, likewise.</param>
    /// <returns>The squared distance between the closest points.</returns>
    public static float DistanceSquared(Segment a, Segment b, out float s, out float t)
    {
        var offset = a.Origin - b.Origin;
        var squaredLengthA = a.Delta.LengthSquared();
        var squaredLengthB = b.Delta.LengthSquared();
        var alongB = Vector3.Dot(a.Delta, b.Delta);
        var beside = Vector3.Dot(a.Delta, offset);
        var betweenAxes = Vector3.Dot(b.Delta, offset);
        const float None = 1e-12f;

        // Both runs are points, so the distance is just between the origins.
        if (squaredLengthA <= None && squaredLengthB <= None)
        {
            s = 0f;
            t = 0f;
        }
        else
        {
            if (squaredLengthA <= None)
            {
                // Run a is a point, so it is projected onto b. Point (0,0,0) against b from
                // (-1,1,0) with delta (2,0,0) gives t = 2/4 = 0.5, at (0,1,0), distance squared 1.
                s = 0f;
                t = Math.Clamp(betweenAxes / squaredLengthB, 0f, 1f);
            }
            else if (squaredLengthB <= None)
            {
                // Run b is a point, so b's origin is projected onto a.
                s = Math.Clamp(-beside / squaredLengthA, 0f, 1f);
                t = 0f;
            }
            else
            {
                var angle = squaredLengthA * squaredLengthB - alongB * alongB;
                // The determinant is zero when the runs are parallel; s = 0 is then used and t
                // follows from it.
                s = angle > None ? Math.Clamp((alongB * betweenAxes - beside * squaredLengthB) / angle, 0f, 1f) : 0f;
                t = (alongB * s + betweenAxes) / squaredLengthB;
                // If t falls outside 0-1 it is pinned to the nearer end, and s is recomputed as
                // that end's projection onto a.
                if (t < 0f)
                {
                    s = Math.Clamp(-beside / squaredLengthA, 0f, 1f);
                    t = 0f;
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Math.Clamp((alongB - beside) / squaredLengthA, 0f, 1f);
                }
            }
        }

        return Vector3.DistanceSquared(a.At(s), b.At(t));
    }
}
