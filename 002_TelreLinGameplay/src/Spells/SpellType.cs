namespace TelreLin.Gameplay.Spells;

/// <summary>The static representation of behaviour from a <see cref="SpellForm">serialised form</see></summary>
/// <remarks>Used in <see cref="SpellShape"/>.</remarks>
public enum SpellType
{
    /// <summary>Active for <see cref="PartVisibility.Idle"/>.</summary>
    /// <remarks>Represented as a disk (closed sphere) attached from position to velocity.</remarks>
    Push,

    /// <summary>Only active for period == 0.</summary>
    Spray,

    /// <summary>Can hit <see cref="Modified"/> instances or travel to infinity if <see cref="CastType.Force"/>.</summary>
    Projectile,

    /// <summary>
    /// Values run in declaration order from Push at 0, so Shield is 3; append new types after
    /// Magick.
    /// </summary>
    Shield,
    Beam,
    Lightning,

    /// <summary>Adds "behaviour + effects + status".</summary>
    Magick
}
