using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// Raises a ward in the shape the spell chose, or wraps the caster in one that travels with them.
/// </summary>
public sealed class ShieldEffect : SpellEffect
{
    /// <summary>The longest a cast is held when its animation has not finished sooner.</summary>
    public const float MinimumTime = 0.5f;

    /// <summary>How much punishment a raised disc takes before it comes apart.</summary>
    public const float DiscHitPoints = 800f;

    /// <summary>More for the ball.</summary>
    public const float SphereHitPoints = 1000f;
    public const float WallHitPoints = 800f;

    /// <summary>How far behind the caster a disc is raised.</summary>
    public const float DiscBack = 3.5f;

    /// <summary>How far beyond the caster's edge a wall is raised.</summary>
    public const float WallAhead = 7.5f;

    public const float WardBuffTime = 1f;

    /// <summary>
    /// This records whether this cast has laid its shield. A weapon cast leaves it false until its
    /// animation or the effect ends, so the shield is laid once.
    /// </summary>
    private bool cast;
    public SpellShield? Shield { get; private set; }

    /// <summary>The elements a self-cast ward gives resistance to, in the order their auras are added.</summary>
    private static readonly Elements[] WardOrder =
    [
        Elements.Lightning, Elements.Fire, Elements.Cold, Elements.Steam, Elements.Water, Elements.Life, Elements.Arcane,
    ];

    /// <summary>The spell's elements other than the shield itself.</summary>
    private Elements Others => Spell.Element & ~Elements.Shield;

    protected override bool IsContinuous => false;

    protected override void Force(Character caster)
    {
        MinTime = MinimumTime;
        cast = true;
        // Any element besides shield turns a force cast into mines or barriers instead of a disc
        // behind the caster.
        if (Others != 0)
            Lay(caster, CastType.Force);
        else
            Raise(caster, ShieldShape.Disc, caster.Position - caster.Body.Facing * DiscBack, DiscHitPoints);
    }

    protected override void Area(Character caster)
    {
        MinTime = MinimumTime;
        cast = true;
        if (Others != 0)
            Lay(caster, CastType.Area);
        else
            Raise(caster, ShieldShape.Sphere, caster.Position, SphereHitPoints);
    }

    protected override void Weapon(Character caster)
    {
        // Nothing is laid yet; AnimationEnded or End lays the wall or line.
        cast = false;
    }

    protected override void Self(Character caster)
    {
        MinTime = MinimumTime;
        cast = true;
        Elements others = Others;

        // A pure shield self-cast gives only the self shield, with no auras.
        if (others == 0)
        {
            caster.AddSelfShield(Spell);
            return;
        }

        // Earth or Ice adds the self shield as armour, and a warding element on top of that also
        // adds auras.
        bool armour = (others & (Elements.Earth | Elements.Ice)) != 0;
        if (armour) caster.AddSelfShield(Spell);

        // Earth and Ice make it armour; any other element becomes a ward of resistance auras.
        if ((others & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Arcane | Elements.Life | Elements.Steam)) != 0)
            Ward(caster, others, armour);
    }

    /// <summary>Gives the caster a resistance aura for each warding element in the spell, scaled by
    /// the strongest element; without armour the self shield goes.</summary>
    private void Ward(Character caster, Elements others, bool armour)
    {
        float mightiness = 1f;
        // This scans the eleven lowest flags, one element each. The strongest element present sets
        // the scale, never below 1: a strongest element of 3 gives the auras 15 + 5 × 3 = 30 and
        // 1.5 × 3 = 4.5.
        foreach (var single in Enumerable.Range(0, ElementIndex.Count).Select(i => (Elements)(1 << i)).Where(e => (others & e) == e))
            mightiness = MathF.Max(mightiness, Spell[single]);

        // Without armour, a self shield from an earlier cast is taken off, so the auras stand
        // alone.
        if (!armour)
            caster.RemoveSelfShield();
        // Old auras are cleared first, so a recast replaces them instead of stacking.
        caster.ClearSelfCastAuras();
        foreach (var element in WardOrder.Where(e => (others & e) != 0))
        {
            var resistance = new ResistanceBuff(1f, new Resistance(element, 0f, 0f, false));
            caster.AddSelfCastAura(new BuffAura(AuraTarget.All, 15f + 5f * mightiness, 1.5f * mightiness, resistance));
        }
    }

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Shield);
        MinTime -= dt;
        // Without an animator, only MinTime running below zero stops the cast.
        if (IsActive && (caster.Animator?.HasFinished == true || MinTime < 0))
            Stop(caster);
        return false;
    }

    internal override void AnimationEnded(Character caster)
    {
        // Only a weapon cast not yet laid gets through. End also calls this, so the guard stops a
        // second wall.
        if (CastType != CastType.Weapon || cast)
            return;

        // The flag is set before laying, so a call made during laying lays nothing more.
        cast = true;
        if (Others != 0)
            Lay(caster, CastType.Weapon);
        else
            Raise(caster, ShieldShape.Wall, caster.Position + caster.Body.Facing * (caster.Radius + WallAhead), WallHitPoints);
    }

    /// <summary>Lays mines or raises barriers, as the shield rules for the spell and cast say.</summary>
    private void Lay(Character caster, CastType cast)
    {
        // Rules other than Mines or Barriers lay nothing.
        switch (ShieldRules.For(Spell, cast))
        {
            case Mines:
                // Here cast is the parameter holding the cast type, not the field.
                ShieldLayouts.LayMines(caster, Spell, cast);
                break;
            case Barriers raise:
                ShieldLayouts.RaiseBarriers(caster, Spell, cast, raise);
                break;
        }
    }

    /// <summary>
    /// For other cast types cast is already true, so this does nothing.
    /// </summary>
    protected override void End(Character caster)
    {
        // A weapon cast whose animation never ended is laid now.
        if (!cast)
            AnimationEnded(caster);
    }

    /// <summary>A clean shield is silver; adding something else to it is what changes its look,
    /// scaled by how much of each is in it.</summary>
    public static Vector3 SphereColour(Spell spell)
        => 2f * (SpellColours.Shield * float.Sqrt(spell.Shield)
            + SpellColours.Arcane * float.Sqrt(spell.Arcane)
            + SpellColours.Life * float.Sqrt(spell.Life));

    /// <summary>Puts a raised barrier into the world at <paramref name="at"/>, or does nothing where
    /// there is nowhere to put it.</summary>
    private void Raise(Character caster, ShieldShape shape, Vector3 at, float hitPoints)
    {
        var manager = caster.Manager;
        // With no manager, a disposed world or 512 entities already present, no barrier is raised
        // and Shield keeps its old value.
        if (manager == null || caster.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity)
            return;

        Shield = new SpellShield(caster.World, caster, shape, at, caster.Body.Facing, 5.5f, hitPoints)
        {
            Colour = shape == ShieldShape.Sphere ? SphereColour(Spell) : SpellColours.Shield,
        };
        manager.Add(Shield);
    }
}

/// <summary>
/// Where the mines and barriers of a shield spell are laid: a ring, or a short straight line, walked
/// along per slot with the caster's direction at the time.
/// </summary>
public static class ShieldLayouts
{
    /// <summary>Where a ring's two chains start: half a step either side of the facing, walking
    /// round in opposite directions.</summary>
    public static RingStart Ring(Vector3 centre, Vector3 facing, float radius, int count, float range)
    {
        // count must be at least 1 because it divides the full turn; 12 slots give a step of 30
        // degrees.
        float step = 2f * MathF.PI / count;
        // outward is radius long only when facing has unit length.
        Vector3 outward = facing * radius;
        // The two edges land on either side of the slot at each one's angle.
        Vector3 a = Vector3.Transform(outward, ShieldChain.Yaw(step / 2f));
        Vector3 b = Vector3.Transform(outward, ShieldChain.Yaw(-step / 2f));

        // This is the stride between neighbouring slots, 2·radius·sin(step/2); radius 4 with 12
        // slots gives about 2.07.
        Vector3 chord = a - b;

        // Chain A turns by +step and chain B by −step, so they walk round in opposite directions.
        // Normalize needs a non-zero radius.
        return new RingStart(centre + a, Vector3.Normalize(a),
            new ChainStep(chord, ShieldChain.Yaw(step), range, chord.Length()),
            centre + b, Vector3.Normalize(b),
            new ChainStep(-chord, ShieldChain.Yaw(-step), range, chord.Length()), chord.Length());
    }

    /// <param name="PointA">The first slot of the first chain, already swung round, ready to walk.</param>
    /// <param name="Chord">The straight-line stride between two slots.</param>
    public readonly record struct RingStart(
        Vector3 PointA, Vector3 FacingA, ChainStep StepA,
        Vector3 PointB, Vector3 FacingB, ChainStep StepB, float Chord);

    /// <summary>
    /// The count is at least three: a total magnitude of 6 gives 2 + 3 = 5, and anything up to 2
    /// gives 3.
    /// </summary>
    private static int Count(Spell spell) => 2 + (int)MathF.Max(spell.TotalMagnitude * 0.5f, 1f);

    /// <summary>
    /// The line is straight, with no turn, its slots 2.5 apart, and its range covers count strides.
    /// </summary>
    private static ChainStep Line(Vector3 facing, int count)
        => new(facing * 2.5f, Quaternion.Identity, 2.5f * count, 2.5f);

    /// <summary>Puts one mine into the world, or does nothing where there is nowhere to put it.</summary>
    private static void Lay(EntityManager manager, Character caster, Vector3 ground, Vector3 facing, Spell spell,
        ChainStep step)
    {
        // Past 512 entities the mine is dropped without notice.
        if (manager.Entities.Count < EntityManager.Capacity)
            SpellMine.Lay(manager, caster.World, caster, ground, facing, spell, step);
    }

    /// <summary>Lays the mines of a shield spell: a line ahead for a weapon cast, otherwise a ring
    /// round the caster.</summary>
    public static void LayMines(Character caster, Spell spell, CastType cast)
    {
        var manager = caster.Manager;
        if (manager == null || caster.World.IsDisposed) return;

        Vector3 at = caster.Position, facing = caster.Body.Facing;

        switch (cast)
        {
            case CastType.Weapon:
                {
                    int count = Count(spell);
                    // The line starts 2.5 beyond the caster's edge and is probed from a unit
                    // above.
                    Vector3 centre = at + facing * (caster.Radius + 2.5f);
                    if (ShieldChain.Ground(caster.World, centre + Vector3.UnitY, ShieldChain.FirstProbeDown) is { } ground)
                        Lay(manager, caster, ground, ShieldChain.Across(facing), spell, Line(facing, count));
                    break;
                }

            default:
                {
                    // A ring of radius four, centred a unit behind the caster for a force cast.
                    const float radius = 4f;
                    float circle = 2f * MathF.PI * radius;
                    // The circumference is 2π·4 ≈ 25.13, which gives 12 mines.
                    int count = (int)(circle / 2f);
                    Vector3 centre = cast == CastType.Force ? at - facing * 1f : at;

                    // This ring is built with no range only to learn the chord.
                    ShieldLayouts.RingStart ring = Ring(centre, facing, radius, count, 0f);
                    float chord = ring.Chord;
                    // A force cast walks an eighth of the circle each way, about 3.14. Otherwise
                    // each chain walks half the circle less one chord, about 10.5, so the two
                    // chains meet behind the caster.
                    float dig = cast == CastType.Force ? circle / 8f : circle / 2f - chord;
                    ring = Ring(centre, facing, radius, count, dig);

                    foreach (var chain in new[] { (ring.PointA, ring.FacingA, ring.StepA), (ring.PointB, ring.FacingB, ring.StepB) })
                        if (ShieldChain.Ground(caster.World, chain.Item1, ShieldChain.FirstProbeDown) is { } ground)
                            Lay(manager, caster, ground, chain.Item2, spell, chain.Item3);
                    break;
                }
        }
    }

    /// <summary>Raises the barriers of a shield spell: a line ahead for a weapon cast, otherwise a
    /// ring round the caster, which also shakes the camera.</summary>
    public static void RaiseBarriers(Character caster, Spell spell, CastType cast, Barriers rules)
    {
        var manager = caster.Manager;
        if (manager == null || caster.World.IsDisposed) return;

        var damage = SpellDamage.For(spell, SpellType.Shield, cast);
        if (cast == CastType.Force)
            // A force cast's barriers deal a quarter of the damage.
            damage = [.. damage.Select(d => d with { Magnitude = d.Magnitude * 0.25f })];
        // One set is shared by every barrier of this cast, so clearing with this set spares them.
        var hits = new BarrierHits();

        Vector3 at = caster.Position, facing = caster.Body.Facing;

        switch (cast)
        {
            case CastType.Weapon:
                {
                    Vector3 centre = at + facing * (caster.Radius + 2.5f);
                    // The weapon line is probed from two units above, higher than the mine line.
                    if (ShieldChain.Ground(caster.World, centre + 2f * Vector3.UnitY, ShieldChain.FirstProbeDown) is { } ground
                        && manager.Entities.Count < EntityManager.Capacity)
                        Barrier.Raise(manager, caster.World, caster, ground, ShieldChain.Across(facing),
                            1f, spell, damage, hits, Line(facing, Count(spell)));
                    // This returns, so a weapon cast's barriers never shake the camera.
                    return;
                }

            default:
                {
                    // The ring's size and its centre behind the caster for a force cast come from the rules.
                    float radius = cast == CastType.Force ? 4f : rules.RingRadius;
                    float circle = 2f * MathF.PI * radius;
                    // This counts how many slots one barrier diameter wide fit round the circle,
                    // and step spreads the leftover fraction over the whole slots. Radius 5 with
                    // segment radius 1 gives 31.4 slots, count 31, step about 1.013; count must
                    // reach 1.
                    float slots = circle / (2f * rules.SegmentRadius);
                    int count = (int)slots;
                    float step = 1f + (slots - count) / count;
                    Vector3 centre = cast == CastType.Force ? at - facing * rules.ArcCentreBack : at;
                    // A force ring's ground is probed from a unit higher.
                    Vector3 dig = cast == CastType.Force ? Vector3.UnitY : Vector3.Zero;
                    float chord = Ring(centre, facing, radius, count, 0f).Chord;
                    ShieldLayouts.RingStart ring = Ring(centre, facing, radius, count,
                        cast == CastType.Force ? circle / 8f : (circle - chord) / 2f);

                    foreach (var aim in new[] { (ring.PointA, ring.FacingA, ring.StepA), (ring.PointB, ring.FacingB, ring.StepB) })
                        if (ShieldChain.Ground(caster.World, aim.Item1 + dig, ShieldChain.FirstProbeDown) is { } ground
                            && manager.Entities.Count < EntityManager.Capacity)
                            Barrier.Raise(manager, caster.World, caster, ground, aim.Item2, step, spell,
                                damage, hits, aim.Item3);
                    break;
                }
        }

        // The shake grows with the shield magnitude, and deviation is 0.25 plus half the random
        // draw.
        float deviation = 0.25f + (float)caster.NextRandom() * 0.5f;
        caster.RaiseCue(new CameraShakeCue(at, deviation, 0.5f * spell.Shield));
    }
}
