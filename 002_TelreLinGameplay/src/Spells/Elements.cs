namespace TelreLin.Gameplay.Spells;

/// <summary>The bitfield enumeration of spell <see cref="Spell.Element">element types</see>, counts and finite combinations.</summary>
[Flags]
public enum Elements
{
    /// <summary>Could not be determined.</summary>
    None = 0,

    Earth = 1 << 0,
    Water = 1 << 1,
    Cold = 1 << 2,
    Fire = 1 << 3,
    Lightning = 1 << 4,
    Arcane = 1 << 5,
    Life = 1 << 6,

    /// <summary>Can not be combined.</summary>
    Shield = 1 << 7,
    Ice = 1 << 8,
    Steam = 1 << 9,
    Poison = 1 << 10,

    /// <summary>A bit no element uses; a gib by it alone leaves the body where it fell.</summary>
    Unimplemented1 = 1 << 11,

    /// <summary>Curing, which the element and barrier sounds are named after (ui_element_cure, spell_cure_barrier); no conjured element sets it.</summary>
    Cure = 1 << 12,

    /// <summary>
    /// All is 0xFFFF, covering bits 0 to 15, well beyond Poison at bit 10.
    /// </summary>
    All = 0xFFFF
}
