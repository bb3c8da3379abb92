namespace TelreLin.Gameplay.Spells;

/// <summary>The method of <see cref="Character.Cast"/> and the parameters to apply effects.</summary>
public enum CastType
{
    /// <summary>No type could be determined.</summary>
    None,

    /// <summary>Buff the caster for <see cref="SpellFormCast.TimeToLive"/>.</summary>
    Force,

    /// <summary>Cast the spell, which then spawns a projectile.</summary>
    Area,

    /// <summary>Buff the caster for <see cref="SpellFormCast.TimeToLive"/> instantly once (no "effect"), requiring re-casting.</summary>
    Self,

    /// <summary>Has no castable effect.</summary>
    Weapon,

    /// <summary>See <see cref="MagickType"/>.</summary>
    Magick
}
