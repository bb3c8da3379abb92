// A stand-in for FNA (the XNA 4.0 framework): the mouse, fed by SDL3's mouse events.
using SDL3;

namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// The mouse over the game's window. The <see cref="Game"/> loop hands it SDL's mouse events as it
/// pumps them; <see cref="GetState"/> may be called from any thread.
/// </summary>
public static class Mouse
{
    /// <summary>What one notch of the wheel adds to <see cref="MouseState.ScrollWheelValue"/>, as on Windows.</summary>
    private const int WheelNotch = 120;

    private static readonly object Gate = new();
    private static MouseState state;
    // The wheel's total in notches, kept as a float because touchpads turn it in fractions.
    private static float wheel;
    // Back-buffer pixels per window coordinate; 1 while the window is the back buffer's size.
    private static float scaleX = 1, scaleY = 1;

    /// <summary>The pointer and buttons now, as the window last heard from SDL.</summary>
    public static MouseState GetState()
    {
        lock (Gate)
        {
            return state;
        }
    }

    /// <summary>
    /// Sets the sizes of the window and of the back buffer it shows, so that positions are given in
    /// back-buffer pixels, as the game draws, also when the window shows it scaled (fullscreen).
    /// </summary>
    internal static void SetScale(int windowWidth, int windowHeight, int backBufferWidth, int backBufferHeight)
    {
        lock (Gate)
        {
            scaleX = windowWidth > 0 ? (float)backBufferWidth / windowWidth : 1;
            scaleY = windowHeight > 0 ? (float)backBufferHeight / windowHeight : 1;
        }
    }

    /// <summary>Takes in a mouse movement, button or wheel event; other events are not the mouse's.</summary>
    internal static void Handle(in SDL.SDL_Event e)
    {
        lock (Gate)
        {
            MouseState s = state;
            switch ((SDL.SDL_EventType)e.type)
            {
                case SDL.SDL_EventType.SDL_EVENT_MOUSE_MOTION:
                    state = new MouseState((int)(e.motion.x * scaleX), (int)(e.motion.y * scaleY), s.ScrollWheelValue,
                                           s.LeftButton, s.MiddleButton, s.RightButton, s.XButton1, s.XButton2);
                    break;
                case SDL.SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN:
                case SDL.SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP:
                    ButtonState pressed = e.button.down != 0 ? ButtonState.Pressed : ButtonState.Released;
                    // SDL numbers the buttons 1 left, 2 middle, 3 right, 4 and 5 the side buttons.
                    state = new MouseState((int)(e.button.x * scaleX), (int)(e.button.y * scaleY), s.ScrollWheelValue,
                                           e.button.button == 1 ? pressed : s.LeftButton,
                                           e.button.button == 2 ? pressed : s.MiddleButton,
                                           e.button.button == 3 ? pressed : s.RightButton,
                                           e.button.button == 4 ? pressed : s.XButton1,
                                           e.button.button == 5 ? pressed : s.XButton2);
                    break;
                case SDL.SDL_EventType.SDL_EVENT_MOUSE_WHEEL:
                    // A flipped wheel (natural scrolling) reports the other way round.
                    wheel += e.wheel.direction == 1 ? -e.wheel.y : e.wheel.y;
                    state = new MouseState(s.X, s.Y, (int)MathF.Round(wheel * WheelNotch), s.LeftButton,
                                           s.MiddleButton, s.RightButton, s.XButton1, s.XButton2);
                    break;
            }
        }
    }
}
