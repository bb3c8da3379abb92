// A stand-in for SDL3-CS, the C# binding of SDL3: opening game pads and the names of their
// buttons, bound to the native SDL3.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>A game pad button, named by its place (south is A on an Xbox pad).</summary>
    public enum SDL_GamepadButton
    {
        SDL_GAMEPAD_BUTTON_SOUTH = 0,
        SDL_GAMEPAD_BUTTON_EAST = 1,
        SDL_GAMEPAD_BUTTON_WEST = 2,
        SDL_GAMEPAD_BUTTON_NORTH = 3,
        SDL_GAMEPAD_BUTTON_BACK = 4,
        SDL_GAMEPAD_BUTTON_GUIDE = 5,
        SDL_GAMEPAD_BUTTON_START = 6,
        SDL_GAMEPAD_BUTTON_LEFT_STICK = 7,
        SDL_GAMEPAD_BUTTON_RIGHT_STICK = 8,
        SDL_GAMEPAD_BUTTON_LEFT_SHOULDER = 9,
        SDL_GAMEPAD_BUTTON_RIGHT_SHOULDER = 10,
        SDL_GAMEPAD_BUTTON_DPAD_UP = 11,
        SDL_GAMEPAD_BUTTON_DPAD_DOWN = 12,
        SDL_GAMEPAD_BUTTON_DPAD_LEFT = 13,
        SDL_GAMEPAD_BUTTON_DPAD_RIGHT = 14,
    }

    /// <summary>Opens a game pad, so that its events are sent.</summary>
    /// <param name="instance_id">the id an <see cref="SDL_EventType.SDL_EVENT_GAMEPAD_ADDED"/> event gave</param>
    /// <returns>the pad, or zero on failure</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_OpenGamepad(uint instance_id);

    /// <summary>Closes a game pad opened by <see cref="SDL_OpenGamepad"/>.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseGamepad(IntPtr gamepad);
}
