using Microsoft.Xna.Framework.Input;

namespace TelreLin.Engine.Input;

/// <summary>
/// <c>PadFrame.cs</c>. A pad against the one before it, read once per frame.
/// </summary>
/// <param name="Pad">The pad.</param>
/// <param name="Last">The pad one frame ago.</param>
/// <param name="Bindings">What each function is read off.</param>
public readonly record struct PadFrame(GamePadState Pad, GamePadState Last, PadBindings Bindings)
{
    /// <summary>
    /// The binding's value, 0 to 1.
    /// </summary>
    public float Value(ControllerFunction function) => PadBindings.Value(Bindings[function], Pad);

    /// <summary>
    /// True while the binding reads held: a button at any press, a stick half or a trigger at <see cref="PadBindings.Held"/>.
    /// </summary>
    public bool IsDown(ControllerFunction function) => PadBindings.IsDown(Bindings[function], Pad);

    /// <summary>
    /// True when the binding was pressed since the last state.
    /// </summary>
    public bool IsPressed(ControllerFunction function) => IsDown(function) && !PadBindings.IsDown(Bindings[function], Last);

    /// <summary>
    /// True when the binding was let go since the last state.
    /// </summary>
    public bool IsReleased(ControllerFunction function) => !IsDown(function) && PadBindings.IsDown(Bindings[function], Last);
}
