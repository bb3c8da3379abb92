// A stand-in for FNA (the XNA 4.0 framework): a snapshot of the mouse.
namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// Where the mouse was and which of its buttons were down at one moment: a value, so a state kept
/// from the last frame stays as it was.
/// </summary>
public readonly struct MouseState : IEquatable<MouseState>
{
    /// <summary>A state with the pointer at (<paramref name="x"/>, <paramref name="y"/>) in the window.</summary>
    /// <param name="scrollWheel">the wheel's running total, 120 a notch</param>
    public MouseState(int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton,
                      ButtonState rightButton, ButtonState xButton1, ButtonState xButton2)
    {
        X = x;
        Y = y;
        ScrollWheelValue = scrollWheel;
        LeftButton = leftButton;
        MiddleButton = middleButton;
        RightButton = rightButton;
        XButton1 = xButton1;
        XButton2 = xButton2;
    }

    /// <summary>The pointer's distance from the window's left edge, in pixels.</summary>
    public int X { get; }

    /// <summary>The pointer's distance from the window's top edge, in pixels.</summary>
    public int Y { get; }

    /// <summary>The wheel's running total since the game started: +120 for each notch away from the user.</summary>
    public int ScrollWheelValue { get; }

    /// <summary>The left button.</summary>
    public ButtonState LeftButton { get; }

    /// <summary>The middle button (the wheel pressed).</summary>
    public ButtonState MiddleButton { get; }

    /// <summary>The right button.</summary>
    public ButtonState RightButton { get; }

    /// <summary>The first side button (back).</summary>
    public ButtonState XButton1 { get; }

    /// <summary>The second side button (forward).</summary>
    public ButtonState XButton2 { get; }

    /// <summary>Whether both states agree in position, wheel and every button.</summary>
    public bool Equals(MouseState other)
        => X == other.X && Y == other.Y && ScrollWheelValue == other.ScrollWheelValue
           && LeftButton == other.LeftButton && MiddleButton == other.MiddleButton && RightButton == other.RightButton
           && XButton1 == other.XButton1 && XButton2 == other.XButton2;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is MouseState other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(X, Y, ScrollWheelValue, LeftButton, MiddleButton, RightButton, XButton1, XButton2);
}
