namespace TelreLin.Gameplay.Spells;

/// <summary>Enumeration of shield varieties in the game per <see cref="Elements.Shield"/> <see cref="SpellType">form</see>.</summary>
public enum ShieldShape
{
    /// <summary>The fixed <see cref="Shield"/>.</summary>
    Disc,

    /// <summary>The sphere <see cref="Shield"/> (<see cref="Magicks.MagickType.Etherealize"/> restricted — exclusive entity generation).</summary>
    Sphere,

    /// <summary>The rectangular <see cref="Shield"/> for the <see cref="Level"/> file.</summary>
    /// <remarks>This is not a barrier.</remarks>
    Wall,

    /// <summary>A shield worn as a buff; its health bar stands above it.</summary>
    Buff
}
