namespace TelreLin.Engine.Input;

/// <summary>
/// A mouse button, or a turn of the wheel, that a <see cref="ControlBinding"/> may name.
/// </summary>
public enum MouseButton
{
    /// <summary>No mouse button: the binding is a key, or unbound. The default.</summary>
    Invalid,

    /// <summary>The left button.</summary>
    Left,

    /// <summary>The middle button (the wheel pressed).</summary>
    Middle,

    /// <summary>The right button.</summary>
    Right,

    /// <summary>The first side button.</summary>
    X1,

    /// <summary>The second side button.</summary>
    X2,

    /// <summary>The wheel turned away from the user; a press with no hold.</summary>
    ScrollUp,

    /// <summary>The wheel turned toward the user; a press with no hold.</summary>
    ScrollDown,
}
