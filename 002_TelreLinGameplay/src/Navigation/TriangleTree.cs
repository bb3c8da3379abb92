namespace TelreLin.Gameplay.Navigation;

/// <summary>
/// A bounding tree over one mesh's triangles.
/// </summary>
/// <remarks>
/// A tree built in place over an index array, because the mesh's triangle order is its
/// neighbour indices' and must not move under them.
/// </remarks>
internal sealed class TriangleTree
{
    /// <summary>
    /// A node covering eight triangles or fewer is a leaf.
    /// </summary>
    private const int Leaf = 8;        // a few tests end the descent; deeper only costs nodes
    /// <summary>
    /// This sizes the traversal stacks. Halving splits over at most 65534 triangles come to about
    /// 13 levels, and Nearest holds at most one pending node per level plus two.
    /// </summary>
    private const int Depth = 64;

    private readonly System.Numerics.Vector3[] vertices;
    private readonly NavTriangle[] triangles;
    private readonly int[] order;
    private readonly System.Numerics.Vector3[] mins, maxs;   // per triangle index, not per order slot
    private readonly List<Node> nodes = [];

    public TriangleTree(System.Numerics.Vector3[] vertices, NavTriangle[] triangles)
    {
        this.vertices = vertices;
        this.triangles = triangles;

        // Build only permutes this array; the triangles array keeps its order for the neighbour
        // indices.
        order = [.. Enumerable.Range(0, triangles.Length)];
        mins = new System.Numerics.Vector3[triangles.Length];
        maxs = new System.Numerics.Vector3[triangles.Length];
        for (int i = 0; i < triangles.Length; i++)
        {
            (System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c) = Corners(i);
            mins[i] = System.Numerics.Vector3.Min(a, System.Numerics.Vector3.Min(b, c));
            maxs[i] = System.Numerics.Vector3.Max(a, System.Numerics.Vector3.Max(b, c));
        }
        // An empty mesh gets no nodes, and both queries return before they touch the node list.
        if (triangles.Length > 0)
            Build(0, triangles.Length);
    }

    /// <summary>
    /// The nearest triangle that admits the given abilities, and the squared distance to it. The
    /// splits halve each range, so the stack stays shallow; the search takes the nearer child first
    /// and skips any node queued farther than the best found since.
    /// </summary>
    public float Nearest(System.Numerics.Vector3 point, NavMovement abilities, float within,
                         out System.Numerics.Vector3 nearest, out int triangle)
    {
        nearest = default;
        triangle = -1;
        float best = within;                 // anything worse than the caller bounded is no answer
        // With no nodes at all, the answer is infinity rather than the bound.
        if (nodes.Count == 0) return float.PositiveInfinity;

        Span<int> pending = stackalloc int[Depth];
        Span<float> distances = stackalloc float[Depth];
        int depth = 0;
        pending[depth] = 0;
        // The root is always node 0, because Build adds each node before its children.
        distances[depth++] = BoxDistanceSquared(point, nodes[0].Min, nodes[0].Max);

        while (depth > 0)
        {
            int node = pending[--depth];
            if (distances[depth] > best) continue;  // something nearer was found since it was queued

            Node n = nodes[node];
            if (n.Count > 0)
            {
                for (int k = n.First; k < n.First + n.Count; k++)
                {
                    int face = order[k];
                    if (!triangles[face].Admits(abilities)) continue;
                    (System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c) = Corners(face);
                    System.Numerics.Vector3 closest = Geometry.ClosestOnTriangle(point, a, b, c);
                    float d = System.Numerics.Vector3.DistanceSquared(point, closest);
                    // Equal distances go to the lower triangle index, so the answer does not hang
                    // on the order the leaves are visited in.
                    if (d < best || (d == best && triangle >= 0 && face < triangle))
                        (best, nearest, triangle) = (d, closest, face);
                }
                continue;
            }

            float dl = BoxDistanceSquared(point, nodes[n.Left].Min, nodes[n.Left].Max);
            float dr = BoxDistanceSquared(point, nodes[n.Right].Min, nodes[n.Right].Max);
            // Visit the nearer child first so a tight best prunes the other.
            if (dl <= dr)
            {
                (pending[depth], distances[depth++]) = (n.Right, dr);
                (pending[depth], distances[depth++]) = (n.Left, dl);
            }
            else
            {
                (pending[depth], distances[depth++]) = (n.Left, dl);
                (pending[depth], distances[depth++]) = (n.Right, dr);
            }
        }
        // When nothing admitted lies within the bound, this returns the bound itself and triangle
        // stays -1.
        return best;
    }

    public void DynamicIn(System.Numerics.Vector3 min, System.Numerics.Vector3 max, List<int> into)
    {
        if (nodes.Count == 0) return;
        Span<int> pending = stackalloc int[Depth];
        int depth = 0;
        pending[depth++] = 0;

        while (depth > 0)
        {
            Node node = nodes[pending[--depth]];
            // Boxes that only touch still count as overlapping, because the comparisons are
            // inclusive.
            if (!Overlaps(min, max, node.Min, node.Max)) continue;

            if (node.Count > 0)
            {
                for (int k = node.First; k < node.First + node.Count; k++)
                {
                    int face = order[k];
                    if ((triangles[face].Movement & NavMovement.Dynamic) != 0 &&
                        Overlaps(min, max, mins[face], maxs[face]))
                        into.Add(face);
                }
                continue;
            }
            pending[depth++] = node.Right;
            pending[depth++] = node.Left;
        }
    }

    /// <summary>Splits a range of the order array at its midpoint along the longer axis.</summary>
    private int Build(int first, int count)
    {
        // Starting from inverted extremes lets the first triangle set both corners.
        System.Numerics.Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (int k = first; k < first + count; k++)
        {
            int face = order[k];
            min = System.Numerics.Vector3.Min(min, mins[face]);
            max = System.Numerics.Vector3.Max(max, maxs[face]);
        }

        int self = nodes.Count;
        // A leaf is written first, then overwritten once the children exist.
        nodes.Add(new(min, max, -1, -1, first, count));
        if (count <= Leaf) return self;

        var extent = max - min;
        // On equal extents X wins over Y, and Y wins over Z.
        int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;

        // Sorted by the middle of each triangle's bounds, ties by index so the order is stable.
        Array.Sort(order, first, count, Comparer<int>.Create((p, q)
            => { int c = Axis(mins[p] + maxs[p], axis).CompareTo(Axis(mins[q] + maxs[q], axis));
                 return c != 0 ? c : p.CompareTo(q); }));

        // For example, a range of 9 splits into 4 and 5. Every range past the leaf size leaves
        // both halves non-empty.
        int half = count / 2;
        int left = Build(first, half), right = Build(first + half, count - half);
        // A Count of zero marks an interior node; leaves always hold at least one triangle.
        nodes[self] = new(min, max, left, right, first, 0);
        return self;
    }

    private (System.Numerics.Vector3 A, System.Numerics.Vector3 B, System.Numerics.Vector3 C) Corners(int i)
    {
        NavTriangle t = triangles[i];
        return (vertices[t.A], vertices[t.B], vertices[t.C]);
    }

    private static float Axis(System.Numerics.Vector3 v, int axis)
        => axis == 1 ? v.Y : axis == 0 ? v.X : v.Z;

    private static bool Overlaps(System.Numerics.Vector3 min, System.Numerics.Vector3 max,
                                 System.Numerics.Vector3 otherMin, System.Numerics.Vector3 otherMax)
        => min.X <= otherMax.X && max.X >= otherMin.X
        && min.Y <= otherMax.Y && max.Y >= otherMin.Y
        && min.Z <= otherMax.Z && max.Z >= otherMin.Z;

    /// <summary>
    /// Squared distance from a point to an axis-aligned box — zero inside it, and the cheapest lower
    /// bound on any triangle the box holds.
    /// </summary>
    private static float BoxDistanceSquared(System.Numerics.Vector3 p,
                                            System.Numerics.Vector3 min, System.Numerics.Vector3 max)
        => System.Numerics.Vector3.DistanceSquared(p, System.Numerics.Vector3.Clamp(p, min, max));

    private readonly record struct Node(System.Numerics.Vector3 Min, System.Numerics.Vector3 Max,
                                           int Left, int Right, int First, int Count);
}
