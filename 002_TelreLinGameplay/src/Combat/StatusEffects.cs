namespace TelreLin.Gameplay.Combat;

/// <summary>The total set of active <see cref="Character"/> status flags.</summary>
[Flags]
public enum StatusEffects : short
{
    /// <summary>
    /// Backed by short; Bleeding uses bit 8, and bit 15 is the sign bit.
    /// </summary>
    None = 0,
    Burning = 1 << 0,
    Wet = 1 << 1,
    Frozen = 1 << 2,
    Cold = 1 << 3,
    Poisoned = 1 << 4,
    Healing = 1 << 5,
    Greased = 1 << 6,
    Steamed = 1 << 7,
    Bleeding = 1 << 8,

    /// <summary>Flesh hardened against blows; the HUD draws the bearer's health bar green.</summary>
    HardenFlesh = 1 << 9,
}
