// A stand-in for FNA (the XNA 4.0 framework): what SDL3 says of the screen.
using Microsoft.Xna.Framework.Graphics;
using SDL3;

namespace Microsoft.Xna.Framework;

/// <summary>Reads the screen's modes and refresh rate from SDL (whose video must be started).</summary>
internal static unsafe class SdlDisplay
{
    /// <summary>The refresh rate assumed when SDL does not know the display's.</summary>
    private const double DefaultRefreshRate = 60;

    /// <summary>Tells <see cref="GraphicsAdapter.DefaultAdapter"/> the main display's current mode and the
    /// fullscreen modes it offers; it keeps its own list when SDL cannot say.</summary>
    public static void TellAdapter()
    {
        uint display = SDL.SDL_GetPrimaryDisplay();
        SDL.SDL_DisplayMode* current = display == 0 ? null : SDL.SDL_GetCurrentDisplayMode(display);
        if (current is null)
        {
            return;
        }

        var modes = new List<DisplayMode>();
        SDL.SDL_DisplayMode** offered = SDL.SDL_GetFullscreenDisplayModes(display, out int count);
        if (offered is not null)
        {
            for (int i = 0; i < count; i++)
            {
                modes.Add(new DisplayMode(offered[i]->w, offered[i]->h));
            }

            SDL.SDL_free((IntPtr)offered);
        }

        // A mode offered at several refresh rates is one size to the game.
        modes = modes.DistinctBy(m => (m.Width, m.Height)).ToList();
        GraphicsAdapter.DefaultAdapter.SetDisplayModes(new DisplayMode(current->w, current->h), modes);
    }

    /// <summary>The refresh interval of the display <paramref name="window"/> is on (1/60 s when not known).</summary>
    public static TimeSpan RefreshInterval(IntPtr window)
    {
        uint display = SDL.SDL_GetDisplayForWindow(window);
        SDL.SDL_DisplayMode* mode = display == 0 ? null : SDL.SDL_GetCurrentDisplayMode(display);
        double rate = mode is not null && mode->refresh_rate > 0 ? mode->refresh_rate : DefaultRefreshRate;
        return TimeSpan.FromSeconds(1 / rate);
    }
}
