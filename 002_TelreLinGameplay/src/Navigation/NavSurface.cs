using System.Collections.Immutable;

namespace TelreLin.Gameplay.Navigation;

/// <summary>
/// A walkable surface: triangles whose neighbourhoods are known.
/// </summary>
/// <remarks>
/// Everything is in the surface's own space. Its transform maps that space to the world, and
/// <see cref="Inverse"/> maps the world back into it.
/// </remarks>
public sealed class NavSurface
{
    private readonly System.Numerics.Vector3[] vertices;
    private readonly NavTriangle[] triangles;
    private readonly TriangleTree tree;

    private readonly int[] dynamic;

    private System.Numerics.Matrix4x4 transform = System.Numerics.Matrix4x4.Identity;
    private System.Numerics.Matrix4x4 inverse = System.Numerics.Matrix4x4.Identity;

    public NavSurface(IReadOnlyList<System.Numerics.Vector3> vertices,
                      IReadOnlyList<NavTriangle> triangles)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(triangles);
        // None (65535) is kept to mean "no neighbour", so triangle indices must stop below it. The
        // limits also keep every index within a ushort.
        if (vertices.Count > ushort.MaxValue || triangles.Count >= NavTriangle.None)
            throw new ArgumentException("a nav mesh holds at most 65535 vertices and 65534 triangles");

        // These are copies, so later changes to the caller's lists reach neither the mesh nor its
        // tree.
        this.vertices = [.. vertices];
        this.triangles = [.. triangles];
        foreach (NavTriangle face in this.triangles)
        {
            // This check comes before the tree is built, because the tree reads every corner while
            // it computes triangle bounds.
            if (face.A >= this.vertices.Length || face.B >= this.vertices.Length || face.C >= this.vertices.Length)
                throw new ArgumentException("a nav triangle names a vertex the mesh lacks");
        }

        tree = new(this.vertices, this.triangles);
        // The dynamic list is collected once here, from the copied triangles.
        this.dynamic = [.. Enumerable.Range(0, this.triangles.Length)
                            .Where(i => (this.triangles[i].Movement & NavMovement.Dynamic) != 0)];
    }

    public IReadOnlyList<System.Numerics.Vector3> Vertices => vertices;

    public IReadOnlyList<NavTriangle> Triangles => triangles;

    public System.Numerics.Matrix4x4 Transform => transform;
    public System.Numerics.Matrix4x4 Inverse => inverse;

    /// <summary>
    /// Bumps whenever the transform changes, so a reader can tell that the mesh has moved.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// True for a level's own surface, which never moves: nothing may place it.
    /// </summary>
    internal bool IsFixed { get; set; }

    /// <summary>
    /// Indices into <see cref="Triangles"/> of the triangles marked <see cref="NavMovement.Dynamic"/>.
    /// </summary>
    public IReadOnlyList<int> Dynamic => dynamic;

    /// <summary>
    /// Moves the mesh, answering whether the transform could be inverted. A failed inversion leaves
    /// the mesh where it was.
    /// </summary>
    public bool Place(System.Numerics.Matrix4x4 world)
    {
        // This is checked before the inversion, so a fixed mesh throws even when it is given a
        // singular matrix.
        if (IsFixed)
            throw new InvalidOperationException(
                "a level's own nav mesh does not move");  // owned, so nothing may place it

        // A singular matrix, such as one with zero scale, cannot be inverted. Both fields then
        // stay as they were.
        if (!System.Numerics.Matrix4x4.Invert(world, out System.Numerics.Matrix4x4 back))
            return false;
        (this.transform, this.inverse) = (world, back);
        // Version changes only when a placement succeeds.
        Version++;
        return true;
    }

    public System.Numerics.Vector3 ToWorld(System.Numerics.Vector3 local)
        => System.Numerics.Vector3.Transform(local, transform);

    /// <summary>
    /// This is valid only because Place always sets transform and inverse together.
    /// </summary>
    public System.Numerics.Vector3 ToLocal(System.Numerics.Vector3 world)
        => System.Numerics.Vector3.Transform(world, inverse);

    public System.Numerics.Vector3 Vertex(int index) => vertices[index];

    /// <summary>
    /// The centroid of a triangle, in the mesh's own space.
    /// </summary>
    public System.Numerics.Vector3 Centre(int triangle)
    {
        NavTriangle face = triangles[triangle];
        // This is the mean of the three corners, with each corner weighted by 0.333333.
        return (vertices[face.A] + vertices[face.B] + vertices[face.C]) * 0.333333f;
    }

    /// <summary>
    /// The squared distance from a point in the mesh's own space to the nearest triangle that admits
    /// the given abilities, with the closest point and that triangle's index. Where none lies within
    /// the bound, the triangle is -1 and the point means nothing.
    /// </summary>
    /// <param name="within">
    /// Stop looking past this. A caller that only wants to know the point is near something should
    /// pass a small bound, so the tree can skip everything farther away.
    /// </param>
    public float Nearest(System.Numerics.Vector3 local, NavMovement abilities,
                         out System.Numerics.Vector3 point, out int triangle,
                         float within = float.MaxValue)
        => tree.Nearest(local, abilities, within, out point, out triangle);

    /// <summary>
    /// The closest point of one triangle to a point, in the mesh's own space.
    /// </summary>
    public System.Numerics.Vector3 Nearest(int triangle, System.Numerics.Vector3 local)
    {
        NavTriangle face = triangles[triangle];
        return Geometry.ClosestOnTriangle(
            local, vertices[face.A], vertices[face.B], vertices[face.C]);
    }

    /// <summary>
    /// Adds every triangle marked dynamic whose axis-aligned bounds overlap the given box. The
    /// bounds test is loose, so a caller runs its exact test against whatever comes back.
    /// </summary>
    public void DynamicIn(System.Numerics.Vector3 min, System.Numerics.Vector3 max, List<int> into)
        => tree.DynamicIn(min, max, into);
}
