/*
 * Constant unions of element flags, for testing an Elements value with a bitwise AND against a
 * whole group.
 */
namespace TelreLin.Gameplay.Spells;

/// <summary>Shorthand for frequently used flags.</summary>
public static class ElementSets
{
    public const Elements Physical = Elements.Earth | Elements.Ice;
    public const Elements Beams = Elements.Arcane | Elements.Life;
    /// <summary>
    /// Life also appears in Beams, Instant and InstantNonPhysical, so one element can satisfy
    /// several sets.
    /// </summary>
    public const Elements StatusEffects = Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison;
    public const Elements Instant = Elements.Earth | Elements.Lightning | Elements.Arcane | Elements.Life | Elements.Ice | Elements.Steam;
    /// <summary>
    /// Instant is exactly this set plus Physical (Earth and Ice).
    /// </summary>
    public const Elements InstantNonPhysical = Elements.Lightning | Elements.Arcane | Elements.Life | Elements.Steam;
}
