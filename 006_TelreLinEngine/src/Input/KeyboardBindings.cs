namespace TelreLin.Engine.Input;

/// <summary>
/// The functions the keyboard and mouse can be bound to, each with one
/// <see cref="ControlBinding"/> in <see cref="ControlBindings"/>.
/// </summary>
/// <remarks>
/// <see cref="ControlBindings"/> indexes its table by the numeric value, so the
/// values run from zero without gaps. The element functions carry the names of
/// their <see cref="TelreLin.Gameplay.Spells.Elements"/>, which the hints look them up by.
/// </remarks>
public enum KeyboardBindings
{
    /// <summary>Queues water.</summary>
    Water,

    /// <summary>Queues life.</summary>
    Life,

    /// <summary>Queues shield.</summary>
    Shield,

    /// <summary>Queues cold.</summary>
    Cold,

    /// <summary>Queues lightning.</summary>
    Lightning,

    /// <summary>Queues arcane.</summary>
    Arcane,

    /// <summary>Queues earth.</summary>
    Earth,

    /// <summary>Queues fire.</summary>
    Fire,

    /// <summary>Casts the queued spell as a force, or on the area with <see cref="Shift"/> held.</summary>
    Cast,

    /// <summary>Casts the queued spell on oneself.</summary>
    CastSelf,

    /// <summary>Boosts (a push of the avatar's body).</summary>
    Boost,

    /// <summary>Walks toward the cursor, uses what is under it, or attacks with <see cref="Shift"/> held.</summary>
    Move,

    /// <summary>Blocks for as long as it is held.</summary>
    Block,

    /// <summary>Held, casts on the area and turns Move into an attack.</summary>
    Shift,

    /// <summary>Shows the inventory.</summary>
    Inventory,

    /// <summary>Selects the magick before the current one.</summary>
    PrevMagick,

    /// <summary>Selects the magick after the current one.</summary>
    NextMagick,
}
