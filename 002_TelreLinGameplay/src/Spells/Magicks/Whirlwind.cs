using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A tornado wandering around the caster's surroundings, sparing itself while striking anything else it
/// reaches.</summary>
public sealed class Whirlwind : Entity
{
    public const float Lifetime    = 15F;
    public const float ColumnRadius = 2.5F;
    public const float Length      = 6F;

    /// <summary>Seconds before what the tornado has struck may be struck again.</summary>
    public const float Memory = 1F;

    /// <summary>Twice the time over which the danger it poses ramps up after it appears.</summary>
    public const float Arrive = 1F;

    public const string Rumble  = "magick_tornado_rumble";
    public const string Effect  = "magick_tornado";
    public const string HitEffect = "magick_tornado_hit";

    public static readonly IReadOnlyList<DamageEntry> Blow =
    [
        new(AttackProperties.Knockback, Elements.Earth, 800, 2),
    ];

    private readonly Dictionary<Entity, float> struck = new(ReferenceEqualityComparer.Instance);
    private readonly List<PathNode> path = [];

    private Vector3 position;
    private Vector3 heading;
    private Vector3? goal;
    private float ttl = Lifetime;

    internal Whirlwind(Character owner, Vector3 position, Vector3 heading)
    {
        Owner    = owner;
        this.position = position;

        Vector3 toward = heading with { Y = 0 };

        // A heading with no horizontal part cannot be normalised, so the tornado then starts off
        // along -Z.
        this.heading = toward.LengthSquared() > 1e-12F ? Vector3.Normalize(toward) : -Vector3.UnitZ;
    }

    public Character          Owner      { get; }
    public override Vector3   Position   => position;
    public override float     Radius     => ColumnRadius;
    public override bool      IsDead     => ttl < 0;

    /// <summary>
    /// Ramps over the first half second and fades over the last second. For example, 0.25 s after
    /// appearing it is 10 × 0.25 × 1 × 2 = 5, and it is 10 from 0.5 s until one second is left.
    /// </summary>
    public override float Danger => 10F * MathF.Min(Lifetime - ttl, Arrive / 2F) * MathF.Min(ttl, 1) * 2F;
    public override bool IsRemovable => IsDead;
    /// <summary>
    /// Leaves at most one second to live so the danger fades out; it never lengthens a shorter
    /// remaining life.
    /// </summary>
    public void Kill() => ttl = MathF.Min(ttl, 1);

    /// <summary>Sends the tornado off away from the source of the push.</summary>
    public override bool Impulse(Vector3 from, float elevation, float power, float distance)
    {
        Vector3 away = (position - from) with { Y = 0 };

        if (away.LengthSquared() > 1e-12F)
        {
            Vector3 aim = position + Vector3.Normalize(away) * 10F;

            goal = Manager?.NavMesh is { } nav ? Along(nav, aim) : Short(aim);
        }

        return true;
    }

    protected internal override void OnAdded()
    {
        Manager?.RaiseCue(this, new SoundCue(Rumble, SoundBank.Spells, position, heading));
        Manager?.RaiseCue(this, new WorldEffectCue(Effect, position, heading));
    }

    public override void Update(float dt)
    {
        ttl -= dt;

        // Iterates a copy of the keys, because entries are removed inside the loop and removing
        // while enumerating the live key collection would throw.
        foreach (Entity stale in struck.Keys.ToList())
        {
            // Counts each entry down in place. With Memory at 1 the same thing can be struck once
            // a second while it stays in the column.
            if ((struck[stale] -= dt) <= 0)
            {
                struck.Remove(stale);
            }
        }

        // Life and strike memory keep counting down even when there is no manager or live world.
        if (Manager is not { } manager || Owner?.World is not { IsDisposed: false } world)
        {
            return;
        }

        Strike(manager);

        // Speed swings between 0 and 4 units a second as ttl runs down, and is zero whenever ttl
        // is a multiple of π.
        float strength = MathF.Abs(MathF.Sin(ttl) * 4F);

        if (manager.NavMesh is { } nav)
        {
            // This local shadows the goal field, which Walk sets.
            Vector3 goal = Walk(nav) - position;

            if (goal.LengthSquared() > 1e-12F)
            {
                goal = Vector3.Normalize(goal);

                Vector3 toward = goal with { Y = 0 };

                heading  = toward.LengthSquared() > 1e-12F ? Vector3.Normalize(toward) : heading;
                position += toward * strength * dt;
            }
        }
        else
        {
            // A goal counts as reached within one unit, measured at the tornado's own height.
            if (goal is not { } next || Vector3.DistanceSquared(next with { Y = position.Y }, position) <= 1F)
            {
                next = NewGoal(world);
            }

            Vector3 toward = (next - position) with { Y = 0 };

            if (toward.LengthSquared() > 1e-12F)
            {
                heading = Vector3.Normalize(toward);
            }

            position += heading * strength * dt;
        }

        // Eases toward the floor found up to 3 units below by a fraction dt of the gap each frame,
        // instead of snapping to it.
        if (world.CastSegment(position, position - Vector3.UnitY * 3F) is { } floor)
        {
            position.Y += (floor.Position.Y - position.Y) * dt;
        }
    }

    /// <summary>Where the caster's own walls allow it to be next, as the next leg through <see cref="path"/>.</summary>
    private Vector3 Walk(NavMesh nav)
    {
        if (path.Count > 0)
        {
            // The next leg already known, so the road actually walked keeps being the one that was found.
            Vector3 next = path[0].Position;

            // Drops nodes within one unit; the first farther node stays on the path as the goal
            // until it is reached in turn.
            while (path.Count > 0 && Vector3.DistanceSquared(position, next) <= 1F)
            {
                path.RemoveAt(0);
                if (path.Count > 0) next = path[0].Position;
            }

            goal = next;

            return next;
        }

        Character? owner    = Owner;
        // Picks a direction within ±45° of the current heading and a distance of 5 to 15 units.
        float     angle  = ((float)owner!.NextRandom() - 0.5F) * MathF.PI / 2;
        float     reach  = 5F + (float)owner.NextRandom() * 10F;
        Vector3   ahead  = position + Vector3.Transform(heading, Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle)) * reach;
        Vector3   point  = Along(nav, ahead);

        goal = point;

        return point;
    }

    /// <summary>The first leg of a path toward <paramref name="aim"/>, or <paramref name="aim"/> itself when there is
    /// no road. Keeps the rest of the road found, so the legs walked are the ones searched.</summary>
    private Vector3 Along(NavMesh nav, Vector3 aim)
    {
        // Flattened to its own height so the path search is not thrown off by the aim's height.
        aim.Y = position.Y;

        // A found path fills the field, so the legs left over are the ones Walk follows next.
        if (nav.FindPath(position, aim, NavMovement.Default, path) && path.Count >= 2)
        {
            // The first node is where it stands; the next one is the leg to walk.
            path.RemoveAt(0);
            aim = path[0].Position;
        }

        return aim;
    }

    /// <summary>A random unobstructed point ahead, or a point back the way it came when boxed in.</summary>
    private Vector3 NewGoal(PhysicsWorld world)
    {
        Character? owner = Owner;

        // Four random tries before giving up and turning around.
        for (int i = 0; i < 4; i++)
        {
            float   angle = ((float)owner!.NextRandom() - 0.5F) * MathF.PI / 2;
            float   reach = 5F + (float)owner.NextRandom() * 10F;
            Vector3 next  = position + Vector3.Transform(heading, Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle)) * reach;

            // Cast one unit up so the floor itself does not count as an obstacle.
            if (world.CastSegment(position + Vector3.UnitY, next + Vector3.UnitY) is null)
            {
                goal = next;

                return next;
            }
        }

        // Boxed in on all four: turned back the way it came rather than standing still.
        heading = -heading;
        goal    = Short(position + heading * 5F);

        return goal.Value;
    }

    /// <summary>Stopped short of where the wall is, so its surface is not reached through.</summary>
    private Vector3 Short(Vector3 aim)
    {
        if (Owner?.World is { IsDisposed: false } world &&
            world.CastSegment(position + Vector3.UnitY, aim + Vector3.UnitY) is { } hit)
        {
            // Stops a tenth of the segment short of the hit. For example, a hit at 0.6 gives a
            // point 0.5 of the way; a hit closer than 0.1 gives its own position.
            return position + (aim - position) * MathF.Max(0, hit.Fraction - 0.1F);
        }

        return aim;
    }

    private void Strike(EntityManager manager)
    {
        // A sphere query, narrowed below to a vertical cylinder reaching ColumnRadius plus the
        // entity's radius sideways and 5.5 plus its radius up or down.
        foreach (Entity entity in manager.Query(position, 5.5F))
        {
            if (!entity.IsDamageable || entity is Missile || ReferenceEquals(entity, this) ||
                struck.ContainsKey(entity))
            {
                continue;
            }

            Vector3 offset = entity.Position - position;
            Vector3 low    = offset with { Y = 0 };

            if (low.Length() > ColumnRadius + entity.Radius ||
                MathF.Abs(offset.Y) > 5.5F + entity.Radius)
            {
                continue;
            }

            // The hit is shown where the column's surface faces the entity, or at its centre when
            // the offset is zero.
            Vector3 point = position + (offset.LengthSquared() > 1e-12F
                                ? Vector3.Normalize(offset) * ColumnRadius : Vector3.Zero);

            manager.RaiseCue(this, new WorldEffectCue(HitEffect, point, Vector3.UnitY));
            entity.Damage(Blow, Owner, point);
            // Each thing is struck once per Memory seconds instead of every frame it stays inside.
            struck[entity] = Memory;
        }
    }
}
