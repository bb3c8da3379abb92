// A stand-in for SDL3-CS, the C# binding of SDL3: the displays and their modes, bound to the
// native SDL3.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>One mode of a display, laid out as SDL's C struct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_DisplayMode
    {
        /// <summary>The display it belongs to.</summary>
        public uint displayID;
        /// <summary>Its pixel format (an SDL_PixelFormat value).</summary>
        public uint format;
        /// <summary>Its width, in screen coordinates.</summary>
        public int w;
        /// <summary>Its height, in screen coordinates.</summary>
        public int h;
        /// <summary>Pixels per screen coordinate.</summary>
        public float pixel_density;
        /// <summary>Refreshes per second, or 0 when not known.</summary>
        public float refresh_rate;
        public int refresh_rate_numerator;
        public int refresh_rate_denominator;
        public IntPtr @internal;
    }

    /// <summary>The main display's id, or 0 on failure.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetPrimaryDisplay();

    /// <summary>The display a window is mostly on, or 0 on failure.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetDisplayForWindow(IntPtr window);

    /// <summary>The mode a display shows now (SDL's to keep: not freed), or null on failure.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_DisplayMode* SDL_GetCurrentDisplayMode(uint displayID);

    /// <summary>
    /// The fullscreen modes a display offers, largest first: a null-ended array that the caller frees
    /// with <see cref="SDL_free"/>, or null on failure.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_DisplayMode** SDL_GetFullscreenDisplayModes(uint displayID, out int count);

    /// <summary>Frees memory SDL allocated for the caller.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_free(IntPtr mem);
}
