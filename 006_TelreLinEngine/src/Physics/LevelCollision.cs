namespace TelreLin.Engine.Physics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Scripting;
using TelreLin.Gameplay.Liquids;
using TelreLin.Physics;

/// <summary>
/// Fills the physics world with a level's collision.
/// </summary>
/// <remarks>
/// Meshes ride static slots of their own, one per material. Liquid meshes carry none of their
/// own: a liquid collides through its own surface (<see cref="AddLiquid"/>).
/// </remarks>
public static class LevelCollision
{
    /// <summary>
    /// The friction of a liquid's surface mesh.
    /// </summary>
    public const float LiquidFriction = 10f;

    /// <summary>
    /// Adds every collidable mesh of <paramref name="level"/> to <paramref name="world"/>,
    /// returning how many triangles were added.
    /// </summary>
    public static int AddTo(PhysicsWorld world, LevelModelContent level) =>
        Load(world, level).Sum(m => m.TriangleCount);

    /// <summary>
    /// Adds every non-liquid collision mesh of <paramref name="level"/>, one static slot each,
    /// its material the mesh's index.
    /// </summary>
    public static IReadOnlyList<StaticMesh> Load(PhysicsWorld world, LevelModelContent level)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(level);

        var meshes = new List<StaticMesh>();

        for (var i = 0; i < level.CollisionMeshes.Count; i++)
        {
            // A mesh's material is its index.
            var mesh = level.CollisionMeshes[i];
            // The index passes through byte, so index 256 is read as material 0. Null slots are
            // skipped but still use up their index, so later meshes keep their material.
            if (mesh is not null && !IsLiquid((CollisionMaterial)(byte)i))
            {
                // The slot passed is the mesh's index, which is also its material.
                meshes.Add(world.AddStaticMesh(
                    i,
                    Vertices(mesh),
                    Triangles(mesh)));
            }
        }

        return meshes;
    }

    /// <summary>
    /// Adds a liquid's surface at <see cref="LiquidFriction"/>, owned by the liquid,
    /// or <c>null</c> when the liquid has no collision.
    /// </summary>
    public static StaticMesh AddLiquid(PhysicsWorld world, Liquid liquid)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(liquid);

        if (!liquid.HasCollision)
        {
            return null;
        }

        // Triangles holds three indices per triangle, so it must have at least TriangleCount × 3
        // entries.
        var triangles = new MeshTriangle[liquid.TriangleCount];
        for (var t = 0; t < triangles.Length; t++)
        {
            triangles[t] = new MeshTriangle(
                liquid.Triangles[t * 3],
                liquid.Triangles[(t * 3) + 1],
                liquid.Triangles[(t * 3) + 2]);
        }

        var mesh = world.AddStaticMesh(
            0,
            liquid.Vertices,
            triangles,
            friction: LiquidFriction,
            isLevel: true,
            surface: liquid);
        // The owner is set on the returned mesh after it is added.
        mesh.Owner = liquid;

        return mesh;
    }

    /// <summary>
    /// Adds each placed part's non-liquid collision and its liquids' surfaces, gives each part
    /// its collision, and attaches to it the bodies that rested on it and were not removed.
    /// </summary>
    public static IReadOnlyList<StaticMesh> LoadParts(PhysicsWorld world, ScriptPlaces places)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(places);

        var meshes = new List<StaticMesh>();

        foreach (var part in places.AllParts)
        {
            StaticMesh mesh = null;
            // An unplaced part gets no solid mesh, but its liquids' surfaces are still added and
            // it still gets a PartCollision.
            if (part.Content.Collision is { } collision
                && !IsLiquid(collision.Material)
                && part.IsPlaced)
            {
                mesh = world.AddStaticMesh(
                    (int)collision.Material,
                    Vertices(collision.Mesh),
                    Triangles(collision.Mesh));
                meshes.Add(mesh);
            }

            var liquids = part.Liquids
                .Select(l => (Liquid: l, Mesh: AddLiquid(world, l)))
                .ToList();
            // AddLiquid returns null for a liquid without collision. Those are left out of the
            // result, but the pair stays in the list given to PartCollision.
            meshes.AddRange(liquids.Select(l => l.Mesh).OfType<StaticMesh>());
            // The collision must exist before the bodies below are attached to it.
            part.Collision = new PartCollision(world, mesh, part.World, liquids);

            // Bodies removed while the part was unloaded are dropped here.
            foreach (var body in part.Attached.Where(b => !b.IsRemoved))
            {
                part.Collision.Attach(body);
            }

            // Cleared because the bodies now belong to the collision; UnloadParts fills this list
            // again.
            part.Attached = [];
        }

        return meshes;
    }

    /// <summary>
    /// Retires each part's collision, keeping the bodies attached to it for the next
    /// <see cref="LoadParts"/>.
    /// </summary>
    public static void UnloadParts(ScriptPlaces places)
    {
        ArgumentNullException.ThrowIfNull(places);

        foreach (var part in places.AllParts)
        {
            // A part with no collision gets an empty list, so Attached is never null after
            // unloading.
            part.Attached = part.Collision?.Attached ?? [];
            part.Collision = null;
        }
    }

    /// <summary>
    /// The collision material a traversal struck, or <c>null</c> when it has none
    /// or an undefined one.
    /// </summary>
    public static CollisionMaterial? MaterialOf(SegmentHit hit) =>
        hit.Material is >= 0 and <= byte.MaxValue
            && Enum.IsDefined((CollisionMaterial)(byte)hit.Material)
        ? (CollisionMaterial)(byte)hit.Material
        : null;

    /// <summary>
    /// Whether <paramref name="material"/> is a liquid's, which collides through its
    /// liquid's own surface rather than a static mesh.
    /// </summary>
    private static bool IsLiquid(CollisionMaterial material) =>
        material is CollisionMaterial.Water or CollisionMaterial.Lava;

    private static Vector3[] Vertices(CollisionMeshContent mesh)
        => mesh.Vertices.Select(v => new Vector3(v.X, v.Y, v.Z)).ToArray();

    private static MeshTriangle[] Triangles(CollisionMeshContent mesh)
        => mesh.Triangles.Select(t => new MeshTriangle(t.I0, t.I1, t.I2)).ToArray();
}
