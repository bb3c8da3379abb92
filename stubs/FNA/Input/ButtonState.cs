// A stand-in for FNA (the XNA 4.0 framework): whether a button is up or down.
namespace Microsoft.Xna.Framework.Input;

/// <summary>Whether a mouse or game pad button is pressed.</summary>
public enum ButtonState
{
    /// <summary>Not pressed.</summary>
    Released = 0,
    /// <summary>Pressed.</summary>
    Pressed = 1,
}
