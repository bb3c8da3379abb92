using System.Numerics;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>Helpers for chains of shield wards: where their ground is, and clearing what stands
/// in their way.</summary>
public static class ShieldChain
{
    public const float ProbeUp = 0.75f;

    /// <summary>How far down the ground the ward is looked for.</summary>
    public const float ProbeDown = 1.5f;

    /// <summary>How far the first slot is looked for the ground below it.</summary>
    public const float FirstProbeDown = 4f;

    /// <summary>The ground under a point, or nothing when there is none within reach.</summary>
    public static Vector3? Ground(PhysicsWorld world, Vector3 from, float depth)
    {
        // A disposed world is never cast into, and the answer is simply no ground.
        if (world.IsDisposed) return null;
        // The probe goes straight down by depth, and a miss within that reach gives null.
        return world.CastSegment(from, from - Vector3.UnitY * depth)?.Position;
    }

    /// <summary>A slot's ground, or nothing when there is none to lay the ward on, or when the
    /// path from the last one to it meets a standing shield.</summary>
    public static Vector3? NextGround(EntityManager manager, PhysicsWorld world, Vector3 position, Vector3 probe)
    {
        var path = new Segment(position, probe - position);
        // Dead shields never block, and only shields that are entities are tested.
        if (manager.Shields.OfType<Entity>().Any(shield => !shield.IsDead && shield.SegmentIntersect(path, 0f)))
            return null;
        // The shield check comes first, so a blocked path gives null even over solid ground.
        return Ground(world, probe, ProbeDown);
    }

    /// <summary>Takes down the barriers within a radius that are not of the given set, and sets off
    /// the mines there.</summary>
    public static void Clear(EntityManager manager, Vector3 at, float radius, BarrierHits? hits)
    {
        foreach (var entity in manager.Query(at, radius))
        {
            // A null set takes down every barrier; barriers of the given set are not killed. Mines
            // go off whatever the set.
            if (entity is Barrier barrier && (hits == null || barrier.Hits != hits))
                barrier.Kill();
            else if (entity is SpellMine mine)
                mine.Detonate();
        }
    }

    /// <summary>The horizontal direction at right angles to the facing.</summary>
    public static Vector3 Across(Vector3 facing) => new(facing.Z, 0f, -facing.X);

    /// <summary>A turn about the vertical, the step a ring is marched by.</summary>
    public static Quaternion Yaw(float angle) => Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle);
}

/// <param name="Next">The first slot of the run, already swung round; <see cref="Spent"/> what is
/// left of it once a slot is taken.</param>
public readonly record struct ChainStep(Vector3 Next, Quaternion Turn, float Range, float Spacing)
{
    /// <summary>The step without the slot it places.</summary>
    public ChainStep Spent() => this with { Next = Vector3.Transform(Next, Turn), Range = Range - Spacing };

    /// <summary>Whether the run has another slot in it.</summary>
    public bool Continues => Range > float.Epsilon;
}
