// A stand-in for FNA (the XNA 4.0 framework): the keyboard, fed by SDL3's key events.
using SDL3;

namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// The keyboard of the game's window. The <see cref="Game"/> loop hands it SDL's key events as it
/// pumps them; <see cref="GetState"/> may be called from any thread.
/// </summary>
public static class Keyboard
{
    private static readonly object Gate = new();
    private static readonly HashSet<Keys> Down = [];
    private static KeyboardState state;

    /// <summary>The keys down now, as the window last heard from SDL.</summary>
    public static KeyboardState GetState()
    {
        lock (Gate)
        {
            return state;
        }
    }

    /// <summary>Takes in a key going down or up; other events are not the keyboard's.</summary>
    internal static void Handle(in SDL.SDL_Event e)
    {
        if (e.type is not ((uint)SDL.SDL_EventType.SDL_EVENT_KEY_DOWN or (uint)SDL.SDL_EventType.SDL_EVENT_KEY_UP))
        {
            return;
        }

        Keys key = KeyMap.FromSdl(e.key.key, e.key.scancode);
        if (key == Keys.None)
        {
            return;
        }

        lock (Gate)
        {
            // An auto-repeat is another "down" for a key already down, so it changes nothing.
            bool changed = e.key.down != 0 ? Down.Add(key) : Down.Remove(key);
            if (changed)
            {
                state = new KeyboardState([.. Down]);
            }
        }
    }
}
