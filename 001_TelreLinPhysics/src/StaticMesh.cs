using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;

namespace TelreLin.Physics;

/// <summary>
/// A fixed piece of geometry: a terrain chunk, a wall, a door. It remembers
/// which engine object put it there and can tell per triangle whether it is
/// solid.
/// </summary>
public sealed class StaticMesh
{
    // Index into the original vertex array, per written vertex. Jitter2
    // compacts the mesh, so without this the surface could not be asked
    // about the triangle that is touched.
    internal int[] SourceVertices { get; set; } = [];
    /// <summary>
    /// Internal, so meshes come only from inside this assembly.
    /// </summary>
    internal StaticMesh(int material, int triangleCount, float friction, bool isLevel)
    {
        Material = material;
        TriangleCount = triangleCount;
        Friction = friction;
        IsLevel = isLevel;
    }

    /// <summary>
    /// Level geometry shows in <see cref="PhysicsWorld.RaycastArmed"/> and is
    /// hit by <see cref="PhysicsWorld.ExplosionArmed"/>; world objects are in
    /// neither. Set by the factory that builds the mesh.
    /// </summary>
    public bool IsLevel { get; }

    /// <summary>
    /// The engine object this mesh belongs to, or null for plain geometry.
    /// </summary>
    public object? Owner { get; set; }

    /// <summary>
    /// What wading and explosions pass through. See <see cref="PhysicsBody.Passable"/>.
    /// </summary>
    public bool Passable { get; set; }

    /// <summary>True once the mesh is gone for good.</summary>
    public bool IsRemoved { get; internal set; }
    /// <summary>
    /// Assigned after construction; null until then despite its non-nullable type.
    /// </summary>
    internal RigidBody Body { get; set; } = null!;

    /// <summary>What the mesh is made of.</summary>
    public int Material { get; }

    /// <summary>Triangles in the mesh.</summary>
    public int TriangleCount { get; }

    /// <summary>The friction it was built with.</summary>
    public float Friction { get; }

    /// <summary>
    /// Null makes IsSolid report every triangle solid, and a liquid contact then reads liquid
    /// material 0.
    /// </summary>
    public IMeshSurface? Surface { get; internal set; }

    // The mesh is solid unless its surface says otherwise.
    internal bool IsSolid(TriangleShape triangle)
    {
        // Read once so the null check and the call use the same surface.
        var surface = Surface;
        if (surface is null) return true;
        // Index is the triangle's place in the compacted mesh. Its three vertex indices map back
        // through SourceVertices, which must cover every written vertex or this throws.
        var t = triangle.Mesh.Indices[triangle.Index];
        return surface.IsSolid(SourceVertices[t.IndexA], SourceVertices[t.IndexB], SourceVertices[t.IndexC]);
    }

    /// <summary>Called when something makes contact.</summary>
    public Action<PhysicsBody, Contact>? Touched { get; set; }
}
