/*
 * Turns a shield spell and its cast type into a ShieldCast block that describes what to spawn. For
 * picks the branch. Self casts go to Self. A pure shield becomes a PureShield shaped by the cast.
 * A mixed shield becomes Mines or Barriers, placed by Layout. Self returns a Bubble, an Armour or
 * a Ward, or null when no other element qualifies.
 */
using System;
using System.Linq;
using TelreLin.Gameplay.Spells.Effects;
namespace TelreLin.Gameplay.Spells;
/// <summary>Element → <see cref="ShieldCast"/> blocks.</summary>
public static class ShieldRules
{
    public const float ShieldDecayPerSecond  = 100f;
    public const float ShieldMaxHp           = 5000f;
    public const float ShieldRadius          = 5.5f;
    public const float ArcRadius             = 4f;
    public const float LineStep              = 2.5f;
    public const float MineArcCentreBack     = 1f;
    public const float MineChainInterval     = 0.1f;
    public const float MineArcLength         = MathF.PI;
    public const float BarrierChainInterval  = 0.075f;
    public const float BarrierDecayPerSecond = 50f;
    public const float BarrierSpawnHitFactor = 1.25f;
    public const float BarrierClearFactor    = 0.8f;
    public const float BarrierShakeMin       = 0.25f;
    public const float BarrierShakeMax       = 0.75f;
    public const float IceArmourBlast        = 275f;
    public const float IceArmourBlastRadius  = 3f;
    /// <summary>
    /// Earth and Ice are caught as armour before this mask is read, and Poison is left out of it,
    /// so a Shield plus Poison self cast yields null.
    /// </summary>
    private const Elements WardElements = Elements.Fire | Elements.Steam | Elements.Life
        | Elements.Arcane | Elements.Lightning | Elements.Cold | Elements.Water;

    /// <summary>
    /// Throws when Shield is absent or the element is exactly Elements.All, and also for cast types
    /// that no switch handles.
    /// </summary>
    public static ShieldCast For(Spell spell, CastType cast)
    {
        // others strips Shield to show what it is mixed with, and solidBase keeps only Earth and
        // Ice, which make barriers solid.
        Elements element = spell.Element, others = element & ~Elements.Shield, solidBase = element & (Elements.Earth | Elements.Ice);

        if ((element & Elements.Shield) == 0 || element == Elements.All)
            throw new ArgumentException("not a shield spell", nameof(spell));
        if (cast is CastType.Self)
        {
            return Self(spell, others);
        }

        // The shape follows the cast and the radius is always ShieldRadius, so only the cast
        // decides disc, sphere or wall.
        if (others is 0)
        {
            PureShield shield = cast switch
            {
                CastType.Force  => new(ShieldShape.Disc,   ShieldRadius, ShieldEffect.DiscHitPoints, -ShieldEffect.DiscBack),
                CastType.Area   => new(ShieldShape.Sphere, ShieldRadius, ShieldEffect.SphereHitPoints, 0f),
                CastType.Weapon => new(ShieldShape.Wall,   ShieldRadius, ShieldEffect.WallHitPoints, ShieldEffect.WallAhead),
                _ => throw new ArgumentOutOfRangeException(nameof(cast), cast, "not a shield cast"),
            };
            return shield;
        }

        BarrierLayout layout = Layout(cast);
        // The line count is at least 3, e.g. TotalMagnitude 3 gives 1.5, truncated to 1, so 3
        // lines, and 6 gives 5 lines.
        int lines = 2 + (int)MathF.Max(spell.TotalMagnitude / 2f, 1f);

        // Arcane or Life without Earth or Ice makes mines instead of barriers, with sizes taken
        // from SpellMine.
        if (solidBase is 0 && (element & (Elements.Arcane | Elements.Life)) is not 0)
            return new Mines(layout, lines, LineStep, SpellMine.MineRadius, SpellMine.Fuse, SpellMine.BlastRadius, SpellMine.OwnerRange);

        bool solid = (solidBase & (Elements.Earth | Elements.Ice)) is not 0;
        // inert is true only when none of these elements is present, and only an inert arc is set
        // 2 units back.
        bool inert = (element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning
            | Elements.Life | Elements.Steam | Elements.Poison)) is 0;
        // Solid Hp is (1 + Earth) × 500, e.g. Earth 2 gives 1500. Otherwise it is TotalMagnitude ×
        // 100. Armor is 50 × Ice truncated, e.g. Ice 2 gives 100.
        return new Barriers(
            layout,
            Solid: solid,
            Hp: solid ? (1f + spell.Earth) * 500f : spell.TotalMagnitude * ShieldDecayPerSecond,
            Armor: solid ? (int)(BarrierDecayPerSecond * spell.Ice) : 0,
            DecayPerSecond: BarrierDecayPerSecond,
            SegmentRadius: solid ? BarrierSpawnHitFactor : BarrierShakeMax,
            ArcCentreBack: layout is BarrierLayout.Arc && inert ? 2 : 0,
            RingRadius: spell.Shield + 3f,
            LineCount: lines,
            LineStep: LineStep);
    }

    private static ShieldCast? Self(Spell spell, Elements others)
    {
        if (others is 0)
            return new Bubble(SelfShield.BubbleHitPoints, SelfShield.BubbleDecayPerSecond);
        // Earth outranks Ice for Hp and FlatReduction. With Earth 1 and Ice 1, Speed is 0.9 − 0.1
        // = 0.8 and DamageFactor is 0.8. The blast only applies when Ice is present and is at
        // least 1.
        if ((others & (Elements.Earth | Elements.Ice)) is not 0)
        {
            bool earth = (others & Elements.Earth) is not 0;
            return new Armour(
                Hp: earth ? SelfShield.EarthArmourHitPoints : SelfShield.IceArmourHitPoints,
                Mass: SelfShield.ArmourMass,
                Speed: 0.9f - (BarrierChainInterval * spell.Earth + 0.025f * spell.Ice),
                FlatReduction: earth ? 10 : 70,
                DamageFactor: 1f - (0.05f * spell.Ice + 0.15f * spell.Earth),
                IceBlastMagnitude: (others & Elements.Ice) is not 0 ? MathF.Max(1f, spell.Ice + spell.Earth) : 0f);
        }

        Elements ward = others & WardElements;
        if (ward is 0)
            return null;
        // Takes the strongest ward element's magnitude, floored at 1, e.g. Fire 2 and Water 1 give
        // 2, so radius 3 and duration 25.
        float magnitude = MathF.Max(1f, Enumerable.Range(0, ElementIndex.Count).Select(i => (Elements)(1 << i))
            .Where(e => (ward & e) is not 0)
            .Max(e => spell[e]));
        return new Ward(ward, 1.5f * magnitude, 15f + 5f * magnitude);
    }

    /// <summary>
    /// Force gives an arc, Area a ring and Weapon a line, and any other cast throws.
    /// </summary>
    private static BarrierLayout Layout(CastType cast) => cast switch
    {
        CastType.Force  => BarrierLayout.Arc,
        CastType.Area   => BarrierLayout.Ring,
        CastType.Weapon => BarrierLayout.Line,
        _ => throw new ArgumentOutOfRangeException(nameof(cast), cast, "not a shield cast"),
    };
}
