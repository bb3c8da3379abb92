/*
 * Moves an accelerating box of fire forward from a point Lead units ahead of the cast position,
 * along the flattened facing. Each Update advances time and queries entities around the box's
 * current centre. It tests each entity as a sphere against the oriented box, then skips it if any
 * shield crosses the straight line from the cast position to it. Entities that pass take the Burn
 * entries and go into the hit set, so no entity burns twice. End jumps time to Lifetime, making
 * the sweep dead and removable.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Conflagration: a box of fire rushing 20 units forward from just ahead of the caster within a second.
/// Every damageable it reaches, ethereal characters excepted and none covered by a shield from the start, burns once for
/// 600 fire damage and 75 fire status.
/// </summary>
public sealed class ConflagrationSweep : Entity, IMagickEffect
{
    public const float Lifetime = 1.0f;
    public const float Reach = 20.0f;
    public const float Lead = 3.0f;
    public const float Query = 10.0f;
    public const string Effect = "magick_conflagration";

    public static readonly Vector3 HalfBox = new(5.5f, 1.0f, 1.0f);
    public static readonly IReadOnlyList<DamageEntry> Burn =
    [
        new(AttackProperties.Damage, Elements.Fire, 600.0f, 1.0f),
        new(AttackProperties.Status, Elements.Fire, 75.0f, 2.0f),
    ];

    private readonly Vector3 start;
    private readonly Vector3 origin;
    private readonly Vector3 way;
    private readonly HashSet<Entity> hit = new(ReferenceEqualityComparer.Instance);
    private float time;

    public ConflagrationSweep(Character owner, Vector3 from, Vector3 facing)
    {
        Vector3 level = facing;
        level.Y = 0.0f;
        // A vertical or zero facing has no horizontal part, so the sweep falls back to -Z.
        way = level.LengthSquared() > 1.0e-12f ? Vector3.Normalize(level) : -Vector3.UnitZ;
        Owner = owner;
        start = from;
        origin = from + way * Lead;
    }

    public Character Owner { get; }

    /// <summary>
    /// Distance grows with time squared: at time 0.5 the centre is 0.25 × 20 = 5 past origin, at
    /// 1.0 the full 20.
    /// </summary>
    public override Vector3 Position => origin + way * (time * time * Reach);
    public override float Radius => HalfBox.X;
    public override bool IsDead => time >= Lifetime;
    public override bool IsRemovable => IsDead;

    public void End() => time = Lifetime;

    public override void Update(float dt)
    {
        time += dt;
        if (Manager is not { } level)
            return;
        Vector3 forward = Position;
        // Local axes: across (box half 5.5), Y (half 1) and way (half 1), giving a box 11 wide, 2
        // tall and 2 deep.
        Vector3 across = Vector3.Normalize(Vector3.Cross(way, Vector3.UnitY));
        foreach (Entity entity in level.Query(forward, Query, false, false))
        {
            if (!entity.IsDamageable || ReferenceEquals(entity, Owner) || hit.Contains(entity)
                || (entity is Character character && character.IsEthereal))
                continue;
            Vector3 offset = entity.Position - forward;
            Vector3 local = new(Vector3.Dot(offset, across), offset.Y, Vector3.Dot(offset, way));
            Vector3 closest = Vector3.Clamp(local, -HalfBox, HalfBox);
            // Sphere-box test: the entity's centre is compared with the nearest point of the box.
            // Local (6,0,0) clamps to (5.5,0,0), a squared distance of 0.25, so radius 1 counts as
            // a hit.
            if (Vector3.DistanceSquared(local, closest) > entity.Radius * entity.Radius)
                continue;
            // Shields in the way cover their targets.
            Segment path = new(start, entity.Position - start);
            // The line starts at the cast position, not at origin. A blocked entity is not added
            // to hit, so a later update can still burn it once the shield no longer crosses the
            // line.
            if (level.Shields.OfType<Entity>().Any(s => s.SegmentIntersect(path, 1.0f)))
                continue;
            foreach (DamageEntry entry in Burn)
                entity.Damage(entry, Owner, origin);
            hit.Add(entity);
        }
    }
}
