using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace TelreLin.Gameplay.Navigation;

/// <summary>Distance and intersection tests between points, segments and triangles of the navigation mesh.</summary>
internal static class Geometry
{
    /// <summary>
    /// The nearest point of the triangle, as Ericson's region walk has it: the vertices first, then the edges,
    /// then inside.
    /// </summary>
    public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3.Dot(ab, ap);
        var d2 = Vector3.Dot(ac, ap);
        // Both edges from a point away from p, so p lies in a's corner region.
        if (d1 <= 0f && d2 <= 0f) return a;

        var bp = p - b;
        var d3 = Vector3.Dot(ab, bp);
        var d4 = Vector3.Dot(ac, bp);
        // p projects past b along ab and is no nearer c, so b is closest.
        if (d3 >= 0f && d4 <= d3) return b;

        var vc = d1 * d4 - d3 * d2;
        // p is outside edge ab and projects between a and b; a zero-length edge answers a rather
        // than dividing by nearly zero.
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        {
            var denom = d1 - d3;
            return denom > 1e-20f ? a + ab * (d1 / denom) : a;
        }

        var cp = p - c;
        var d5 = Vector3.Dot(ab, cp);
        var d6 = Vector3.Dot(ac, cp);
        // p projects past c along ac and is no nearer b, so c is closest.
        if (d6 >= 0f && d5 <= d6) return c;

        var vb = d5 * d2 - d1 * d6;
        // p is outside edge ac and projects between a and c.
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        {
            var denom = d2 - d6;
            return denom > 1e-20f ? a + ac * (d2 / denom) : a;
        }

        var va = d3 * d6 - d5 * d4;
        // p is outside edge bc; the fraction along bc is (d4 - d3) / denom.
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
        {
            var denom = d4 - d3 + (d5 - d6);
            return denom > 1e-20f ? b + (c - b) * ((d4 - d3) / denom) : b;
        }

        var sum = va + vb + vc;
        // The three weights sum to the squared length of ab × ac, so a near-zero sum means a flat
        // triangle, answered with a.
        if (MathF.Abs(sum) < 1e-20f) return a;

        // v and w are the barycentric weights of b and c.
        var v = vb / sum;
        var w = vc / sum;
        return a + ab * v + ac * w;
    }

    /// <summary>Squared distance between two segments.</summary>
    public static float SegmentSegmentSquared(Vector3 p, Vector3 q, Vector3 r, Vector3 s)
    {
        var d1 = q - p;
        var d2 = s - r;
        var rp = p - r;
        var a = Vector3.Dot(d1, d1);
        var e = Vector3.Dot(d2, d2);
        var f = Vector3.Dot(d2, rp);

        // Both segments have collapsed to points.
        if (a <= 1e-12f && e <= 1e-12f) return Vector3.DistanceSquared(p, r);

        float t, u;
        if (a <= 1e-12f)
        {
            u = Math.Clamp(f / e, 0f, 1f);
            t = 0f;
        }
        else
        {
            var c = Vector3.Dot(d1, rp);
            if (e <= 1e-12f)
            {
                t = Math.Clamp(-c / a, 0f, 1f);
                u = 0f;
            }
            else
            {
                var b = Vector3.Dot(d1, d2);
                var denom = a * e - b * b;
                // Near-parallel segments have no single closest pair, so t is pinned to 0.
                t = denom > 1e-12f ? Math.Clamp((b * f - c * e) / denom, 0f, 1f) : 0f;
                u = (b * t + f) / e;
                // When u falls off the second segment, u is clamped to that end and t is
                // recomputed for it.
                if (u < 0f)
                {
                    t = Math.Clamp(-c / a, 0f, 1f);
                    u = 0f;
                }
                else if (u > 1f)
                {
                    const float one = 1f;
                    t = Math.Clamp((b - c) / a, 0f, 1f);
                    u = one;
                }
            }
        }

        return Vector3.DistanceSquared(p + d1 * t, r + d2 * u);
    }

    /// <summary>Squared distance between two triangles, 0 where they cross.</summary>
    public static float TriangleTriangleSquared(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
    {
        ReadOnlySpan<Vector3> a = [a0, a1, a2], b = [b0, b1, b2];
        // Touching or crossing triangles have distance zero. Either may be the one whose edge
        // pierces the other, so both directions are tested.
        if (Crosses(a, b) || Crosses(b, a)) return 0f;

        var best = float.MaxValue;
        for (var i = 0; i < 3; i++)
        {
            // Otherwise the gap is found between a vertex and the other face, or between two
            // edges: six vertex tests and nine edge pairs.
            best = MathF.Min(best, Vector3.DistanceSquared(a[i], ClosestOnTriangle(a[i], b0, b1, b2)));
            best = MathF.Min(best, Vector3.DistanceSquared(b[i], ClosestOnTriangle(b[i], a0, a1, a2)));
            for (var j = 0; j < 3; j++)
                best = MathF.Min(best, SegmentSegmentSquared(a[i], a[(i + 1) % 3], b[j], b[(j + 1) % 3]));
        }

        return best;
    }

    /// <summary>Whether one triangle's edges pass through the other triangle.</summary>
    private static bool Crosses(ReadOnlySpan<Vector3> edges, ReadOnlySpan<Vector3> face)
    {
        for (var i = 0; i < 3; i++)
            if (SegmentHitsTriangle(edges[i], edges[(i + 1) % 3], face[0], face[1], face[2])) return true;
        return false;
    }

    /// <summary>Intersection of one segment with the triangle — Möller–Trumbore.</summary>
    private static bool SegmentHitsTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var direction = p - q;
        var normal = Vector3.Cross(ab, ac);
        var denominator = Vector3.Dot(direction, normal);
        // A segment parallel to the plane, or a flat triangle, never counts as a hit, even where
        // they overlap.
        if (MathF.Abs(denominator) < 1e-12f) return false;

        var offset = p - a;
        var t = Vector3.Dot(offset, normal) / denominator;
        // Only crossings between p and q count, not the whole line.
        if (t < 0f || t > 1f) return false;

        var w = Vector3.Cross(direction, offset);
        var v = Vector3.Dot(ac, w) / denominator;
        var u = -Vector3.Dot(ab, w) / denominator;
        // Points on the triangle's border count as hits.
        return v >= 0f && u >= 0f && v + u <= 1f;
    }

    /// <summary>Signed area in XZ.</summary>
    public static float Area2D(Vector3 a, Vector3 b, Vector3 c) =>
        (b.X * a.Z - a.X * b.Z + (c.X * b.Z - b.X * c.Z) + (a.X * c.Z - c.X * a.Z)) * 0.5f;

    /// <summary>Weighted Manhattan distance in XZ.</summary>
    public static float Manhattan(Vector3 a, Vector3 b) =>
        MathF.Abs(a.X - b.X) + MathF.Abs(a.Z - b.Z) * 1.75f;
}

/// <summary>A walkable triangle: the mesh it belongs to and its index within.</summary>
public readonly record struct NavRef(ushort Mesh, ushort Triangle)
{
    public const ushort Level = ushort.MaxValue;

    /// <summary>
    /// The triangle index that means "none": the parent of a search's start, and the neighbour
    /// across an open edge (the same value as <see cref="NavTriangle.None"/>).
    /// </summary>
    public const ushort NoParent = NavTriangle.None;

    /// <summary>The mesh and triangle packed into one number.</summary>
    public uint Key => ((uint)Mesh << 16) | Triangle;

    /// <summary>
    /// Reverses Key: the upper 16 bits are the mesh, the lower 16 the triangle. Mesh 2 with
    /// triangle 5 packs to 131077 and unpacks back.
    /// </summary>
    public static NavRef Of(uint key) => new((ushort)(key >> 16), (ushort)key);
}
