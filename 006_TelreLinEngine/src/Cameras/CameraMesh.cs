using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Cameras;

/// <summary>
/// A camera's collision mesh: its triangle corners, gathered once so the closest-point query
/// over them allocates nothing.
/// </summary>
public sealed class CameraMesh
{
    private readonly Vector3[] corners;

    public CameraMesh(CollisionMeshContent mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        IReadOnlyList<Vector3> vertices = mesh.Vertices;
        // Each triangle takes three slots, triangle t at t*3 to t*3+2; TriangleCount and the query
        // loop both rely on this layout.
        this.corners = new Vector3[mesh.Triangles.Count * 3];

        for (int t = 0; t < mesh.Triangles.Count; t++)
        {
            CollisionTriangle tri = mesh.Triangles[t];
            int I0 = tri.I0, I1 = tri.I1, I2 = tri.I2;
            // A bad index fails here at load, naming the triangle, rather than surfacing later
            // during a query.
            if (!InRange(I0, vertices.Count) || !InRange(I1, vertices.Count) || !InRange(I2, vertices.Count))
            {
                throw new InvalidDataException(
                    $"camera mesh triangle {t} refers to a vertex beyond the {vertices.Count} it has");
            }
            this.corners[t * 3] = vertices[I0];
            this.corners[t * 3 + 1] = vertices[I1];
            this.corners[t * 3 + 2] = vertices[I2];
        }
    }

    public int TriangleCount => this.corners.Length / 3;

    /// <summary>
    /// The point of the surface nearest to <paramref name="point"/> over every triangle.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 point)
    {
        // With no triangles the loop never runs and the point itself comes back.
        Vector3 best = point;
        float bestDistance = float.MaxValue;
        for (int t = 0; t < this.corners.Length; t += 3)
        {
            Vector3 candidate = ClosestPoint(point, this.corners[t], this.corners[t + 1], this.corners[t + 2]);
            float distance = Vector3.DistanceSquared(point, candidate);
            // Strict comparison keeps the first of equally near triangles.
            if (distance < bestDistance)
            {
                (best, bestDistance) = (candidate, distance);
            }
        }
        return best;
    }

    /// <summary>
    /// The nearest point of the triangle <paramref name="a"/>, <paramref name="b"/>,
    /// <paramref name="c"/> - Ericson's region walk, which flattens a degenerate triangle's edge
    /// out and settles on its nearest one instead of dividing.
    /// </summary>
    public static Vector3 ClosestPoint(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;

        // This squared length is four times the area squared, and va+vb+vc below equals it, so the
        // final division would be by about zero; under 1e-20 the area is below 5e-11.
        if (Vector3.Cross(ab, ac).LengthSquared() < 1e-20f)
        {
            // Every edge is tried, since a flat triangle's nearest point lies on whichever edge
            // spans it.
            return Nearest(p, Nearest(p, OnSegment(p, a, b), OnSegment(p, a, c)), OnSegment(p, b, c));
        }

        Vector3 ap = p - a;
        float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
        // Each region test assumes the earlier ones failed, so the order must be kept: vertex a,
        // vertex b, edge ab, vertex c, edge ac, edge bc, then the interior.
        if (d1 <= 0 && d2 <= 0) return a;

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;

        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));

        float va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        float denom = va + vb + vc;
        return a + ab * (vb / denom) + ac * (vc / denom);
    }

    /// <summary>The nearest point of the segment <paramref name="a"/>-<paramref name="b"/>.</summary>
    private static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float lengthSquared = ab.LengthSquared();
        // A zero-length segment has no direction, so its single point a is returned.
        return lengthSquared > 0 ? a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / lengthSquared, 0f, 1f) : a;
    }

    /// <summary>Whichever of the two is no farther from <paramref name="p"/>.</summary>
    private static Vector3 Nearest(Vector3 p, Vector3 x, Vector3 y) =>
        Vector3.DistanceSquared(p, x) <= Vector3.DistanceSquared(p, y) ? x : y;

    private static bool InRange(int index, int count) => index >= 0 && index < count;
}
