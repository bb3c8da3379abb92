namespace TelreLin.Engine.Input;

/// <summary>
/// A way a pad's stick leans, as spells are drawn with it and as the spell
/// wheel shows them.
/// </summary>
/// <remarks>
/// The compass names are the same ways as the plain ones (north is up), for the
/// wheel, which is laid out by compass.
/// </remarks>
public enum ControllerDirection
{
    /// <summary>No stick is read at all (no pad is driving).</summary>
    None,

    /// <summary>The stick rests, or leans toward no way in particular.</summary>
    Center,

    /// <summary>Leaning up.</summary>
    Up,

    /// <summary>Leaning right.</summary>
    Right,

    /// <summary>Leaning down.</summary>
    Down,

    /// <summary>Leaning left.</summary>
    Left,

    /// <summary>North: <see cref="Up"/>.</summary>
    N = Up,

    /// <summary>East: <see cref="Right"/>.</summary>
    E = Right,

    /// <summary>South: <see cref="Down"/>.</summary>
    S = Down,

    /// <summary>West: <see cref="Left"/>.</summary>
    W = Left,
}
