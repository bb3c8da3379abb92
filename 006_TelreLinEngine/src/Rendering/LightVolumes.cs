namespace TelreLin.Engine.Rendering;

using System.Linq;
using Microsoft.Xna.Framework;

// Influence volumes for the light passes: a unit icosphere (12 icosahedron vertices
// subdivided once and normalized) and a unit cone with its apex at the light on the
// origin, opening down -Z to a base at Z = -1.
public static class LightVolumes
{
    public static (Vector3[] Vertices, ushort[] Indices) Sphere()
    {
        // The golden ratio. The points (±1, ±t, 0) and their cyclic permutations are the 12
        // icosahedron vertices.
        var t = (1f + System.MathF.Sqrt(5f)) / 2f;
        var vertices = new System.Collections.Generic.List<Vector3>
        {
            new(-1, t, 0), new(1, t, 0), new(-1, -t, 0), new(1, -t, 0),
            new(0, -1, t), new(0, 1, t), new(0, -1, -t), new(0, 1, -t),
            new(t, 0, -1), new(t, 0, 1), new(-t, 0, -1), new(-t, 0, 1),
        };
        // Projected onto the unit sphere, so the mesh has radius 1. Every later vertex is
        // normalized too.
        var vertices2 = vertices.Select(Vector3.Normalize).ToList();
        var faces = new[]
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
            1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
            4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        };
        // Keyed by the sorted index pair, so the two faces sharing an edge get one midpoint
        // vertex. That gives 12 + 30 = 42 vertices and 80 triangles.
        var midpoints = new System.Collections.Generic.Dictionary<(int, int), int>();
        var indices = new System.Collections.Generic.List<ushort>();
        int Midpoint(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!midpoints.TryGetValue(key, out var cached))
            {
                cached = vertices2.Count;
                vertices2.Add(Vector3.Normalize(vertices2[a] + vertices2[b]));
                midpoints[key] = cached;
            }
            return cached;
        }
        // Clockwise seen from outside; the winding is checked and flipped per triangle.
        void Triangle(int a, int b, int c)
        {
            // The sphere is centered on the origin, so the sum of a face's vertices points outward
            // from that face.
            var outward = Vector3.Dot(Vector3.Cross(vertices2[b] - vertices2[a], vertices2[c] - vertices2[a]),
                vertices2[a] + vertices2[b] + vertices2[c]) >= 0;
            indices.AddRange(outward
                ? new[] { (ushort)a, (ushort)c, (ushort)b }
                : [(ushort)a, (ushort)b, (ushort)c]);
        }
        // Each face splits into three corner triangles and one central triangle.
        for (var i = 0; i < faces.Length; i += 3)
        {
            int v1 = faces[i], v2 = faces[i + 1], v3 = faces[i + 2];
            var a = Midpoint(v1, v2);
            var b = Midpoint(v2, v3);
            var c = Midpoint(v3, v1);
            Triangle(v1, a, c);
            Triangle(v2, b, a);
            Triangle(v3, c, b);
            Triangle(a, b, c);
        }
        return (vertices2.ToArray(), indices.ToArray());
    }

    public static (Vector3[] Vertices, ushort[] Indices) Cone()
    {
        // Vertex 0: the apex beside the light. Rings 0..4 on the base plane Z = -1 with
        // radii shrinking by fifths, 16 segments each. Last vertex: the base center.
        int At(int ring, int side) => 1 + ring * 16 + (side % 16);
        // 1 + 5 * 16 + 1 = 82 vertices, with the base center at index 81.
        var vertices = new System.Collections.Generic.List<Vector3> { new(1e-05f, 0f, 0f) };
        for (var ring = 0; ring <= 4; ring++)
        {
            var radius = 1f - ring / 5f;
            for (var seg = 0; seg < 16; seg++)
            {
                var angle = MathHelper.TwoPi * seg / 16f;
                vertices.Add(new Vector3(System.MathF.Cos(angle) * radius,
                    System.MathF.Sin(angle) * radius, -1f));
            }
        }
        vertices.Add(new Vector3(1e-05f, 0f, -1f));
        var baseCenter = vertices.Count - 1;
        // A point on the axis inside the cone. Every face of the convex cone faces away from it,
        // which fixes each triangle's outward side.
        var inside = new Vector3(0, 0, -0.5f);
        var indices = new System.Collections.Generic.List<ushort>();
        void Triangle(int a, int b, int c)
        {
            var outward = Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]),
                (vertices[a] + vertices[b] + vertices[c]) / 3 - inside) >= 0;
            indices.AddRange(outward
                ? new[] { (ushort)a, (ushort)c, (ushort)b }
                : [(ushort)a, (ushort)b, (ushort)c]);
        }
        // Per segment: one side triangle to the apex, two per ring gap across the base, and one to
        // the base center, for 16 * 10 = 160 triangles. side % 16 closes the seam, so At(4, 16) =
        // 65 = At(4, 0).
        for (var seg = 0; seg < 16; seg++)
        {
            Triangle(0, At(0, seg), At(0, seg + 1));
            for (var ring = 0; ring < 4; ring++)
            {
                Triangle(At(ring, seg), At(ring, seg + 1), At(ring + 1, seg));
                Triangle(At(ring, seg + 1), At(ring + 1, seg + 1), At(ring + 1, seg));
            }
            Triangle(baseCenter, At(4, seg), At(4, seg + 1));
        }
        return (vertices.ToArray(), indices.ToArray());
    }

    // Moves a vertex onto a spherical cap: its distance from the Z axis becomes the sine
    // of that fraction of the cutoff angle, and Z is rescaled to keep it on the unit sphere.
    public static Vector3 SpotShape(Vector3 vertex, float cutoff)
    {
        var horizontal = System.MathF.Sqrt(vertex.X * vertex.X + vertex.Y * vertex.Y);
        // A vertex on the axis would divide by zero below, so it keeps only its Z.
        if (horizontal == 0)
        {
            return new Vector3(0f, 0f, vertex.Z);
        }
        // Cutoff is in radians. With cutoff π/4, the rim vertex (1, 0, -1) maps to about (0.707,
        // 0, -0.707), 45° off -Z on the unit sphere. The apex, with Z = 0, stays at Z = 0.
        var flat = System.MathF.Sin(horizontal * cutoff);
        var x = vertex.X / horizontal * flat;
        var y = vertex.Y / horizontal * flat;
        // Max keeps rounding from making 1 - x² - y² slightly negative.
        return new Vector3(x, y, System.MathF.Sqrt(System.MathF.Max(0f, 1f - x * x - y * y)) * vertex.Z);
    }
}
