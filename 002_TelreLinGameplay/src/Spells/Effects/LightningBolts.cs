using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
///     Lightning strikes that chain from target to target.
/// </summary>
public static class LightningBolts
{
    /// <summary>The widest turn a bolt takes from its heading to chain on to a further target (an eighth of a turn).</summary>
    public const float ChainAngle = MathF.PI / 4;

    /// <summary>
    ///     Strikes at <paramref name="target" /> and chains on: each target struck is damaged (or a blocking character's
    ///     held item is imbued instead) and gets its bolt, then the bolt leaps on to the nearest fitting entity ahead
    ///     within the range it still has. It stops on a deflection, a barrier or a shield, or when nothing is left to strike.
    /// </summary>
    /// <param name="caster">Who cast it; <see langword="null" /> when nobody did.</param>
    /// <param name="cueSource">Who raises the bolts when there is no <paramref name="caster" />.</param>
    /// <param name="range">How far the bolt may still travel after the first target; the caster's spell range modifier applies.</param>
    /// <param name="hits">The entities this strike already struck.</param>
    public static void StrikeAt(EntityManager manager, Character? caster, Entity? cueSource, Vector3 source,
        Entity target, float range, IReadOnlyList<DamageEntry> damage, IHitList hits)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(hits);
        if (caster is not null)
        {
            // The modifier applies once, so every later jump spends the modified range.
            range = caster.Modify(Modified.SpellRange, range);
        }

        // Caps the chain at 512 jumps even if range never runs out.
        for (var jump = 0; jump < 512; jump++)
        {
            // Recorded before the strike so Next can never chain back to this target.
            hits.Add(target);
            var stopped = Hit(caster, source, target, damage);
            // A bolt to a shield ends on the rim facing the source, not at its centre.
            var end = target is IShield shield ? Nearest(shield, source) : target.Position;
            Raise(manager, caster, cueSource,
                new LightningCue(source, end, false, SpellColours.Lightning, LightningCue.Targeted));
            // The chain stops below 0.05 of range left; the negated test also stops it on NaN.
            // Barriers and shields are struck but never chained from.
            if (stopped || !(range > 0.05f) || target is Barrier || target is IShield)
            {
                return;
            }

            // The next target is sought along the last bolt's ground heading.
            var way = Flat(end - source);
            var next = Next(manager, end, way, range, hits);
            if (next is null)
            {
                // With nothing ahead, a faded bolt runs the whole remaining range along the
                // heading.
                Raise(manager, caster, cueSource,
                    new LightningCue(end, end + way * range, true, SpellColours.Lightning, LightningCue.Short));
                return;
            }

            // Range is spent by the straight distance to the next target. With 8 left and a target
            // 3 away, 5 remain.
            range -= Vector3.Distance(end, next.Position);
            var previous = target.Position;
            target = next;
            source = previous;
        }
    }

    /// <summary>
    ///     Casts a lightning bolt from <paramref name="source" /> along <paramref name="direction" />, striking the best
    ///     target in reach and chaining on from it; a bolt that finds nothing swerves a little at random and ends on
    ///     whatever it runs into.
    /// </summary>
    /// <param name="hitList">The entities struck so far; cleared when the bolt finds nothing more to strike.</param>
    public static void Strike(Character caster, Vector3 source, Vector3 direction, float range,
        IReadOnlyList<DamageEntry> damage, Spell spell, ISet<Entity> hitList)
    {
        ArgumentNullException.ThrowIfNull(caster);
        ArgumentNullException.ThrowIfNull(hitList);

        // Range is never spent in this loop, so every leap searches the full range from its new
        // source.
        for (var jump = 0; jump < 512 && range > 0.05f; jump++)
        {
            var manager = caster.Manager;
            if (manager is null)
            {
                break;
            }

            var (target, at) = Pick(manager, source, direction, range, hitList);
            if (target is null)
            {
                // If NextRandom returns a value in [0, 1), the swerve stays within ±π/16
                // (±11.25°).
                var swerve = ((float)caster.NextRandom() - 0.5f) * 0.5f * MathF.PI / 4f;
                var heading = Vector3.Transform(direction, Matrix4x4.CreateRotationY(swerve));
                var end = source + heading * range;
                // The missed bolt is cut short at the first surface in its path.
                if (caster.World.CastSegment(source, end) is { } wall)
                {
                    end = wall.Position;
                }

                caster.RaiseCue(new LightningCue(source, end, true, SpellColours.Of(spell), LightningCue.Short));
                // Clearing on a miss lets the next cast strike the same entities again.
                hitList.Clear();
                return;
            }

            hitList.Add(target);
            bool stopped;
            // Only the item in slot 0 takes the imbue, and only while BlockSlot is non-negative.
            // The bolt then ends at the item and goes no further.
            if (target is Character blocker && blocker.IsBlocking && blocker.BlockSlot >= 0 &&
                blocker.ItemIn(Character.WeaponSlot) is { } held)
            {
                held.Imbued = held.Imbued.Add(spell.Normalized(), true, null).Item1;
                at = held.Position;
                stopped = true;
            }
            else
            {
                stopped = target.Damage(damage, caster, source) == DamageResult.Deflected;
            }

            caster.RaiseCue(new LightningCue(source, at, false, SpellColours.Of(spell), LightningCue.Short));
            if (stopped || target is IShield)
            {
                return;
            }

            var leap = at - source;
            // A zero-length leap, with the target at the source, keeps the old direction.
            direction = leap.LengthSquared() > 1e-12f ? Vector3.Normalize(leap) : direction;
            source = at;
        }
    }

    /// <summary>
    ///     Deals the bolt to <paramref name="target" />; a blocking character's held item takes a Lightning imbue instead.
    /// </summary>
    /// <returns><see langword="true" /> if the bolt was stopped: blocked or deflected.</returns>
    private static bool Hit(Character? caster, Vector3 source, Entity target, IReadOnlyList<DamageEntry> damage)
    {
        if (target is Character blocker && blocker.IsBlocking)
        {
            // A blocking character with nothing in slot 0 takes the damage as usual.
            var held = blocker.ItemIn(Character.WeaponSlot);
            if (held is not null)
            {
                // The imbue is always pure Lightning, whatever damage the bolt carries.
                held.Imbued = held.Imbued.Add(Spell.Of(Elements.Lightning), true, null).Item1;
                return true;
            }
        }

        return target.Damage(damage, caster, source) == DamageResult.Deflected;
    }

    /// <summary>
    ///     The nearest entity within <paramref name="range" /> of <paramref name="at" /> that a bolt heading along
    ///     <paramref name="way" /> can chain to, no more than <see cref="ChainAngle" /> off its heading.
    /// </summary>
    private static Entity? Next(EntityManager manager, Vector3 at, Vector3 way, float range, IHitList hits)
    {
        Entity? nearest = null;
        var best = float.MaxValue;
        foreach (var entity in manager.Query(at, range))
        {
            // Ethereal or frozen characters, non-solid barriers, mines and shields are never
            // chained to.
            var chainable = entity switch
            {
                Character character => !character.IsEthereal && !character.Statuses.Has(StatusEffects.Frozen),
                Barrier barrier => barrier.IsSolid,
                SpellMine or IShield => false,
                _ => true
            };
            if (!chainable || !entity.IsDamageable || entity.IsDead || hits.Contains(entity))
            {
                continue;
            }

            var distance = Vector3.DistanceSquared(at, entity.Position);
            var toward = Flat(entity.Position - at);
            // A target with no ground offset, straight above or below, counts as dead ahead. With
            // no heading, every target passes.
            var angle = way == Vector3.Zero || toward == Vector3.Zero
                ? 0f
                : MathF.Acos(Math.Clamp(Vector3.Dot(way, toward), -1f, 1f));
            // Strict less-than keeps the first of equally near entities in query order.
            if (distance < best && angle <= ChainAngle)
            {
                best = distance;
                nearest = entity;
            }
        }

        return nearest;
    }

    /// <summary>
    ///     The best target for a bolt from <paramref name="source" /> along <paramref name="direction" />, and where it
    ///     is struck: a shield at its near edge, anything else where it stands if no shield is in the way.
    /// </summary>
    private static (Entity? Target, Vector3 At) Pick(EntityManager manager, Vector3 source, Vector3 direction,
        float range, ISet<Entity> hitList)
    {
        Entity? best = null;
        var bestAt = source;
        var bestDistance = float.MaxValue;
        var bestAngle = float.MaxValue;
        var heading = Flat(direction);
        foreach (var entity in manager.Query(source, range))
        {
            if (!entity.IsDamageable || entity.IsDead || hitList.Contains(entity))
            {
                continue;
            }

            if (entity is Character character && (character.IsEthereal || character.Statuses.Has(StatusEffects.Frozen)))
            {
                continue;
            }

            var position = entity.Position;
            // A shield is aimed at its near rim and is never skipped as blocked. Anything else
            // behind any shield is skipped.
            if (entity is IShield shield)
            {
                position = Nearest(shield, source);
            }
            else if (manager.Shields.Any(s => s.Blocks(source, position, 0f, out _)))
            {
                continue;
            }

            var distance = Vector3.DistanceSquared(source, position);
            var toward = Flat(position - source);
            var angle = toward != Vector3.Zero && heading != Vector3.Zero
                ? MathF.Acos(Math.Clamp(Vector3.Dot(heading, toward), -1f, 1f))
                : 0f;
            // && binds tighter than ||. A candidate within 90° must be both more central and
            // nearer than the best so far. Anything at the source itself wins regardless of angle.
            if (angle <= MathF.PI / 2 && angle < bestAngle && distance < bestDistance || distance < float.Epsilon)
            {
                bestAngle = angle;
                bestDistance = distance;
                bestAt = position;
                best = entity;
            }
        }

        return (best, bestAt);
    }

    /// <summary>The heading of <paramref name="v" /> on the ground, or zero if it has none.</summary>
    private static Vector3 Flat(Vector3 v)
    {
        var flat = v;
        flat.Y = 0f;
        // The 1e-12 threshold treats vertical vectors as having no heading.
        return flat.LengthSquared() > 1e-12f ? Vector3.Normalize(flat) : Vector3.Zero;
    }

    /// <summary>The point of <paramref name="shield" />'s rim nearest <paramref name="source" />.</summary>
    private static Vector3 Nearest(IShield shield, Vector3 source)
    {
        var away = source - shield.Position;
        // A source at the shield's centre gets the centre itself.
        return shield.Position + (away.LengthSquared() > 1e-12f ? Vector3.Normalize(away) * shield.Radius : Vector3.Zero);
    }

    /// <summary>Raises <paramref name="cue" /> on the caster, or under the manager for <paramref name="cueSource" /> when there is none.</summary>
    private static void Raise(EntityManager manager, Character? caster, Entity? cueSource, AnimationCue cue)
    {
        if (caster is not null)
        {
            caster.RaiseCue(cue);
            return;
        }

        manager.RaiseCue(cueSource, cue);
    }
}
