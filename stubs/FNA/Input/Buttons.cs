// A stand-in for FNA (the XNA 4.0 framework): the game pad's buttons, with XNA's values.
namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// The buttons of a game pad, one bit each as XNA numbers them, so a set of buttons is one value.
/// The trigger and thumbstick "buttons" are down while that trigger or stick is pushed past its
/// threshold.
/// </summary>
[Flags]
public enum Buttons
{
    DPadUp = 0x1,
    DPadDown = 0x2,
    DPadLeft = 0x4,
    DPadRight = 0x8,
    Start = 0x10,
    Back = 0x20,
    LeftStick = 0x40,
    RightStick = 0x80,
    LeftShoulder = 0x100,
    RightShoulder = 0x200,
    BigButton = 0x800,
    A = 0x1000,
    B = 0x2000,
    X = 0x4000,
    Y = 0x8000,
    LeftThumbstickLeft = 0x200000,
    RightTrigger = 0x400000,
    LeftTrigger = 0x800000,
    RightThumbstickUp = 0x1000000,
    RightThumbstickDown = 0x2000000,
    RightThumbstickRight = 0x4000000,
    RightThumbstickLeft = 0x8000000,
    LeftThumbstickUp = 0x10000000,
    LeftThumbstickDown = 0x20000000,
    LeftThumbstickRight = 0x40000000,
}
