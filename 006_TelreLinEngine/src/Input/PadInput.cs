namespace TelreLin.Engine.Input;

/// <summary>
/// Which kind of pad input a <see cref="PadBinding"/> is read off; its
/// <see cref="PadBinding.Index"/> says which one of that kind.
/// </summary>
public enum PadInput
{
    /// <summary>A button, the index being its <see cref="Microsoft.Xna.Framework.Input.Buttons"/> value.</summary>
    Button,

    /// <summary>A trigger: 0 the left, 1 the right.</summary>
    Trigger,

    /// <summary>The right or upper half of a stick axis (0 to 3: left X, left Y, right X, right Y).</summary>
    PositiveStick,

    /// <summary>The left or lower half of a stick axis, read as a positive lean.</summary>
    NegativeStick,
}
