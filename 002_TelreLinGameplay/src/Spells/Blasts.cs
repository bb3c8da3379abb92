namespace TelreLin.Gameplay.Spells
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Numerics;
    using TelreLin.Gameplay.Animation;
    using TelreLin.Gameplay.Characters;
    using TelreLin.Gameplay.Combat;
    using TelreLin.Gameplay.Entities;
    using TelreLin.Gameplay.Liquids;
    using TelreLin.Physics;
    using TelreLin.Physics.Characters;

    /// <summary>
    /// Detonates blasts: what they damage, show and freeze.
    /// </summary>
    public static class Blasts
    {
        /// <summary>
        /// How many directions a blast is sampled in for cover.
        /// </summary>
        public const int Directions = 8;

        /// <summary>
        /// Detonates a blast at a point, damaging what is in reach.
        /// </summary>
        /// <param name="manager">The world.</param>
        /// <param name="world">The physics world the blast follows.</param>
        /// <param name="owner">The caster the damage is credited to.</param>
        /// <param name="ignored">The entity to spare, normally the bolt itself.</param>
        /// <param name="radius">The radius of the blast.</param>
        /// <param name="at">The detonation point.</param>
        /// <param name="damage">The damage, one entry per element.</param>
        /// <param name="source">The body the detonation is shown on, when it is the target.</param>
        /// <returns>What it struck.</returns>
        public static DamageResult Full(EntityManager manager, PhysicsWorld world, Entity owner, Entity ignored, float radius, Vector3 at, IReadOnlyList<DamageEntry> damage, Entity source = null)
        {
            // Inputs are checked before any cue is raised or any liquid frozen, so a blast that
            // throws shows nothing and freezes nothing.
            Check(manager, world, damage, radius, at);

            var elements = All(damage);
            // Walls and shields cut the rays here; the ground blast passes false and keeps every
            // ray at full length.
            float[] reach = Reach(manager, world, radius, at, true);

            // One burst covers every element of a mix, at the largest magnitude among them,
            // rather than one per element.
            if ((elements & (Elements.Arcane | Elements.Life)) != 0)
            {
                // The cue goes on the source when one is given, else on the owner; with neither,
                // nothing is shown.
                Raise(manager, source ?? owner, new BlastCue(elements, at, radius, damage.Max(d => d.Magnitude), false, true, reach));
            }
            else
            {
                /* The normal blast pops once per element. */
                foreach (DamageEntry entry in damage.Where(d => d.Element != Elements.None))
                {
                    // Entries with no element raise no cue, though they are still passed to the
                    // damage below.
                    Raise(manager, source ?? owner, new BlastCue(entry.Element, at, radius, entry.Magnitude, false, false, reach));
                }
            }

            // The shake is derived from the radius, where the ground blast's is fixed.
            Raise(manager, source ?? owner, new CameraShakeCue(at, BlastRules.FullShake(radius), 0.3f));
            // A full turn of spread, so no side of the detonation is left out.
            FreezeLiquids(manager, at, new Vector3(0.0f, 0.0f, radius), MathF.Tau, damage, 1.0f);
            // Falloff is asked for and levitating bodies are struck; an arcane or life entry still
            // turns the falloff off inside.
            return Damage(manager, world, owner, ignored, at, radius, damage, true, false);
        }

        /// <summary>
        /// Detonates a blast along the ground, sparing what levitates, with no falloff.
        /// </summary>
        /// <param name="manager">The world.</param>
        /// <param name="world">The physics world the blast follows.</param>
        /// <param name="owner">The caster the damage is credited to.</param>
        /// <param name="ignored">The entity to spare.</param>
        /// <param name="radius">The radius of the blast.</param>
        /// <param name="at">The detonation point.</param>
        /// <param name="damage">The damage, one entry per element.</param>
        /// <param name="source">The body the detonation is shown on, when it is the target.</param>
        /// <returns>What it struck.</returns>
        public static DamageResult Ground(EntityManager manager, PhysicsWorld world, Entity owner, Entity ignored, float radius, Vector3 at, IReadOnlyList<DamageEntry> damage, Entity source = null)
        {
            Check(manager, world, damage, radius, at);

            // Level and shields are not consulted, so every ray stays at 1 and the cue spans the
            // whole radius even through a wall; the damage below still stops at walls.
            float[] reach = Reach(manager, world, radius, at, false);

            foreach (DamageEntry entry in damage.Where(d => d.Element != Elements.None))
            {
                // Unlike the full blast, this raises one cue per element even for arcane or life.
                Raise(manager, source ?? owner, new BlastCue(entry.Element, at, radius, entry.Magnitude, true, false, reach));
            }

            // A fixed shake, whatever the radius.
            Raise(manager, source ?? owner, new CameraShakeCue(at, 2.0f, 0.9f));

            FreezeLiquids(manager, at, new Vector3(0.0f, 0.0f, radius), MathF.Tau, damage, 1.0f);
            // No falloff, and levitating bodies are spared.
            return Damage(manager, world, owner, ignored, at, radius, damage, false, true);
        }

        /// <summary>
        /// Damages what is in a cone, without detonating a blast.
        /// </summary>
        /// <param name="manager">The world.</param>
        /// <param name="owner">The caster the damage is credited to.</param>
        /// <param name="ignored">The entity to spare.</param>
        /// <param name="origin">Where the cone starts.</param>
        /// <param name="direction">Which way the cone points.</param>
        /// <param name="range">The length of the cone.</param>
        /// <param name="spread">The half angle of the cone, in radians.</param>
        /// <param name="damage">The damage, one entry per element.</param>
        /// <returns>What it struck.</returns>
        public static DamageResult Arc(EntityManager manager, Entity owner, Entity ignored, Vector3 origin, Vector3 direction, float range, float spread, IReadOnlyList<DamageEntry> damage)
        {
            ArgumentNullException.ThrowIfNull(manager);
            ArgumentNullException.ThrowIfNull(damage);

            // The negated test also turns away a NaN range, before any liquid is frozen.
            if (!(range > 0.0f))
            {
                return DamageResult.None;
            }

            // Clamped to pi, whose cosine of -1 lets every direction through, so a wider spread
            // acts as a full circle. Cosine being even, a negative spread acts as its absolute
            // value. A spread of 0.5 gives about 0.878, some 29 degrees to each side.
            var cosSpread = MathF.Cos(MathF.Min(spread, MathF.PI));
            var result = DamageResult.None;

            /* The arc freezes the liquids in its own reach as well. */
            FreezeLiquids(manager, origin, direction * range, spread, damage, 1.0f);

            foreach (Entity entity in manager.Query(origin, range, true, false))
            {
                if (entity == ignored || !entity.IsDamageable)
                {
                    continue;
                }

                if (entity is Character character && character.IsEthereal)
                {
                    continue;
                }

                var toward = entity.Position - origin;
                // Height is flattened out, so a body above or below the origin is judged by its
                // bearing alone.
                toward.Y = 0.0f;

                var distance = toward.Length();

                // A body with no horizontal offset from the origin is always inside, and the
                // division by its zero distance is skipped.
                if (distance >= 1e-6f && Vector3.Dot(toward / distance, direction) < cosSpread)
                {
                    continue;
                }

                /* Closer in the cone suffers the most. */
                var share = 1.0f - (Vector3.Distance(origin, entity.Position) - entity.Radius) / range;

                // Share is 1 less the distance from the body's surface over the range: range 10,
                // centre 4 away, radius 1 gives 0.7. It is not capped, so a body overlapping the
                // origin gets more than 1. The negated test drops NaN as well as bodies whose
                // surface lies past the range.
                if (!(share > 0.0f))
                {
                    continue;
                }

                // Every entry is scaled by the same share, and the results of all strikes are OR'd
                // together.
                result |= entity.Damage(damage.Select(d =>
                {
                    DamageEntry scaled = d;
                    scaled = scaled with { Magnitude = d.Magnitude * share };
                    return scaled;
                }).ToList(), owner, origin);
            }

            return result;
        }

        /// <summary>
        /// Freezes every liquid reached from a point, each by the amount the damage gives it.
        /// </summary>
        /// <param name="manager">The manager whose liquids are to be frozen.</param>
        /// <param name="origin">Where the freeze starts.</param>
        /// <param name="direction">The direction of that start.</param>
        /// <param name="spread">The angle to either side that still counts.</param>
        /// <param name="damage">The damage being dealt.</param>
        /// <param name="multiplier">How that damage is scaled before it is measured.</param>
        public static void FreezeLiquids(EntityManager manager, Vector3 origin, Vector3 direction, float spread, IEnumerable<DamageEntry> damage, float multiplier)
        {
            ArgumentNullException.ThrowIfNull(manager);
            ArgumentNullException.ThrowIfNull(damage);

            // With no liquids the damage sequence is never enumerated.
            if (manager.Liquids.Count == 0)
            {
                return;
            }

            // Every liquid is measured from this one materialized list rather than the sequence
            // being run again per liquid.
            var entries = damage as IReadOnlyList<DamageEntry> ?? [.. damage];

            /* How far a beam reaches from a point before a shield takes it. */
            float Reach(Vector3 from, Vector3 ray)
            {
                // With no shield in the way the beam gets its whole length; otherwise the nearest
                // shield impact wins.
                var reach = ray.Length();

                foreach (IShield shield in manager.Shields)
                {
                    if (shield.Blocks(from, from + ray, 0.0f, out Vector3 impact))
                    {
                        reach = MathF.Min(reach, Vector3.Distance(from, impact));
                    }
                }

                return reach;
            }

            foreach (Liquid liquid in manager.Liquids)
            {
                // Each liquid gets an amount for its own kind, and the local Reach so that its
                // freeze stops at shields.
                liquid.Freeze(origin, direction, spread, Liquid.Amount(liquid.Kind, entries, multiplier), Reach);
            }
        }

        /// <summary>
        /// Measures how far a blast reaches from a point in each of the compass
        /// `Directions`.
        /// </summary>
        /// <param name="manager">The world the shields stand in.</param>
        /// <param name="world">The physics world the level stands in.</param>
        /// <param name="radius">How far to measure.</param>
        /// <param name="at">The detonation point.</param>
        /// <param name="cutByLevel">Whether walls and shields cut the reach.</param>
        /// <returns>How far in each direction the rays got, from none to all of <paramref name="radius"/>.</returns>
        public static float[] Reach(EntityManager manager, PhysicsWorld world, float radius, Vector3 at, bool cutByLevel)
        {
            var through = new float[Directions];

            for (var i = 0; i < Directions; i++)
            {
                // Eight angles 45 degrees apart: index 0 points along +X, index 2 along -Z.
                var angle = i * MathF.Tau / Directions;
                var end = at + (new Vector3(MathF.Cos(angle), 0.0f, -MathF.Sin(angle)) * radius);

                // Entries are fractions of the radius, 0 to 1; without cutByLevel all stay at 1.
                through[i] = 1.0f;

                if (cutByLevel)
                {
                    if (world.CastSegment(at, end) is { } hit)
                    {
                        // The level hit's fraction along the segment is already a share of the
                        // radius.
                        through[i] = hit.Fraction;
                    }

                    /* A shield is round, so where its arc cuts a ray is as far as that ray
                       reaches, even when it is not the level that stops it. */
                    foreach (IShield shield in manager.Shields)
                    {
                        // The radius test keeps a zero radius from dividing by zero. With radius 6
                        // and a shield hit 3 away the ray gets 0.5, kept only when below what the
                        // level left.
                        if (shield.Blocks(at, end, 0.0f, out Vector3 impact) && radius > 0.0f)
                        {
                            through[i] = MathF.Min(through[i], Vector3.Distance(at, impact) / radius);
                        }
                    }
                }
            }

            return through;
        }

        /// <summary>
        /// Damages the entities within a blast, with no cue of its own.
        /// </summary>
        /// <param name="manager">The world.</param>
        /// <param name="world">The physics world the blast follows.</param>
        /// <param name="owner">The caster the damage is credited to.</param>
        /// <param name="ignored">The entity to spare.</param>
        /// <param name="at">The detonation point.</param>
        /// <param name="radius">The radius of the blast.</param>
        /// <param name="damage">The damage, one entry per element.</param>
        /// <param name="falloff">Whether the damage falls off with distance; an arcane or life
        /// blast keeps its full strength.</param>
        /// <param name="ground">Whether those levitating are spared, as in a blast
        /// along the ground.</param>
        /// <returns>What it struck.</returns>
        private static DamageResult Damage(
            EntityManager manager,
            PhysicsWorld world,
            Entity owner,
            Entity ignored,
            Vector3 at,
            float radius,
            IReadOnlyList<DamageEntry> damage,
            bool falloff,
            bool ground)
        {
            var elements = All(damage);
            // Arcane or life in any one entry keeps the whole mix at full strength, whatever
            // falloff asks.
            var arcaneOrLife = (elements & (Elements.Arcane | Elements.Life)) != 0;

            var result = DamageResult.None;

            foreach (Entity entity in manager.Query(at, radius, true, false))
            {
                if (entity == ignored || !entity.IsDamageable)
                {
                    continue;
                }

                if (entity is Character character && character.IsEthereal)
                {
                    continue;
                }

                if (ground && entity is Character { Body.Conditions.IsLevitating: true })
                {
                    /* A body off the level is not struck by a blast along it. */
                    continue;
                }

                /*
                 * Walls cut a blast before the `radius` test, so one within reach with a wall
                 * between it and the blast is left out entirely.
                 */
                var from = new Segment(at, entity.Position - at);

                // Pull the end to the body's surface, so the wall test stops there.
                var surface = entity.Entry(from);
                if (surface is { } fraction)
                {
                    // When Entry gives nothing, the segment still runs to the body's centre.
                    from = @from with { Delta = from.Delta * fraction };
                }

                // A body right at the detonation point gives a zero-length segment, skips the wall
                // test and is never cut off.
                if (from.Delta.LengthSquared() > 1e-12f && world.CastSegment(at, at + from.Delta) is not null)
                {
                    continue;
                }

                // A segment pulled to the surface already measures to the edge; one still at the
                // centre takes the radius off, and goes negative for a body overlapping the point,
                // so it is clamped to zero before falloff.
                var distance = from.Delta.Length() - (surface is null ? entity.Radius : 0.0f);

                // Tested on the surface distance, so a body counts when its edge, not its centre,
                // is within the radius.
                if (distance > radius)
                {
                    continue;
                }

                var scale = falloff && !arcaneOrLife ? BlastRules.Falloff(MathF.Max(distance, 0.0f), radius) : 1.0f;

                result |= entity.Damage(damage.Select(d =>
                {
                    DamageEntry scaled = d;
                    scaled = scaled with { Magnitude = d.Magnitude * scale };
                    return scaled;
                }).ToList(), owner, at);
            }

            return result;
        }

        /// <summary>
        /// Gets every element there is in a damage, as one set of flags.
        /// </summary>
        /// <param name="damage">The damage.</param>
        /// <returns>The elements there are.</returns>
        private static Elements All(IReadOnlyList<DamageEntry> damage) =>
            damage.Aggregate(Elements.None, (all, d) => all | d.Element);

        /// <summary>
        /// Plays a cue on whatever a spell came from, so a character carries out what it cast.
        /// </summary>
        /// <param name="manager">The world the entity is in.</param>
        /// <param name="source">The spell's caster.</param>
        /// <param name="cue">The cue.</param>
        private static void Raise(EntityManager manager, Entity source, AnimationCue cue)
        {
            // A character raises the cue itself, any other entity goes through the manager, and a
            // null source raises nothing.
            if (source is Character character)
            {
                character.RaiseCue(cue);
            }
            else if (source is not null)
            {
                manager.RaiseCue(source, cue);
            }
        }

        /// <summary>
        /// Guards a blast's inputs, so one with no world or
        /// no finite radius and place cannot be thrown.
        /// </summary>
        /// <param name="manager">The object manager.</param>
        /// <param name="world">The physics world.</param>
        /// <param name="damage">The damage the blast is to deal.</param>
        /// <param name="radius">How far the blast's effects reach.</param>
        /// <param name="at">Where it is thrown.</param>
        private static void Check(EntityManager manager, PhysicsWorld world, IReadOnlyList<DamageEntry> damage, float radius, Vector3 at)
        {
            ArgumentNullException.ThrowIfNull(manager);
            ArgumentNullException.ThrowIfNull(world);
            ArgumentNullException.ThrowIfNull(damage);

            // A zero radius passes; a negative, infinite or NaN radius, or a point with any
            // non-finite coordinate, throws.
            if (!float.IsFinite(radius) || radius < 0.0f || !float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z))
            {
                throw new ArgumentOutOfRangeException(nameof(radius), radius, "a blast needs a finite radius and place");
            }
        }
    }
}
