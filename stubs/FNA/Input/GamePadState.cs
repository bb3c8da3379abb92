// A stand-in for FNA (the XNA 4.0 framework): a snapshot of one game pad.
namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// One game pad at one moment: whether it is connected, its buttons, sticks and triggers. The
/// default value is a pad that is not connected, with nothing held.
/// </summary>
public readonly struct GamePadState
{
    /// <summary>A connected pad with the given sticks, triggers and <paramref name="buttons"/> held.</summary>
    public GamePadState(Vector2 leftThumbStick, Vector2 rightThumbStick, float leftTrigger, float rightTrigger,
                        params Buttons[] buttons)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        Buttons held = 0;
        foreach (Buttons button in buttons)
        {
            held |= button;
        }

        IsConnected = true;
        ThumbSticks = new GamePadThumbSticks(leftThumbStick, rightThumbStick);
        Triggers = new GamePadTriggers(leftTrigger, rightTrigger);
        Buttons = new GamePadButtons(held);
    }

    /// <summary>Whether a pad is there; a missing pad reads as nothing held.</summary>
    public bool IsConnected { get; }

    /// <summary>The buttons held.</summary>
    public GamePadButtons Buttons { get; }

    /// <summary>The sticks.</summary>
    public GamePadThumbSticks ThumbSticks { get; }

    /// <summary>The triggers.</summary>
    public GamePadTriggers Triggers { get; }

    /// <summary>Whether every button in <paramref name="button"/> is held.</summary>
    public bool IsButtonDown(Buttons button) => button != 0 && (Buttons.Held & button) == button;
}
