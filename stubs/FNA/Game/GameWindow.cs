// A stand-in for FNA (the XNA 4.0 framework): the game's window, an SDL3 window.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;
using SDL3;

namespace Microsoft.Xna.Framework;

/// <summary>
/// The game's window: an SDL3 window, opened when the game starts running and closed when it is
/// disposed. The back buffer is shown in it through its SDL window surface.
/// </summary>
public class GameWindow
{
    private string title;
    // Kept between frames so presenting does not allocate; resized with the back buffer.
    private Color[] pixels = [];
    // Paces presents to the display's refresh when vertical sync is asked for.
    private readonly Stopwatch refreshClock = new();
    private TimeSpan refreshInterval;
    private TimeSpan lastRefresh;

    /// <summary>Made by <see cref="Game"/> only, one per game, captioned <paramref name="title"/> until the game sets another.</summary>
    internal GameWindow(string title) => this.title = title;

    /// <summary>The caption; it may be set before the window is open and is shown once it is.</summary>
    public string Title
    {
        get => title;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value == title)
            {
                return;
            }

            title = value;
            if (Handle != IntPtr.Zero)
            {
                SDL.SDL_SetWindowTitle(Handle, value);
            }
        }
    }

    /// <summary>The SDL window (an <c>SDL_Window*</c>), or zero while it is not open.</summary>
    public IntPtr Handle { get; private set; }

    /// <summary>Opens the window with a client area of the given size, shown at once.</summary>
    /// <exception cref="InvalidOperationException">SDL could not make the window.</exception>
    internal void Open(int width, int height, bool fullScreen)
    {
        SDL.SDL_WindowFlags flags = fullScreen ? SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN : 0;
        Handle = SDL.SDL_CreateWindow(title, width, height, flags);
        if (Handle == IntPtr.Zero)
        {
            throw new InvalidOperationException($"SDL could not open the game's window: {SDL.SDL_GetError()}");
        }

        refreshInterval = SdlDisplay.RefreshInterval(Handle);
        refreshClock.Restart();
        lastRefresh = TimeSpan.Zero;
    }

    /// <summary>Whether the window has the keyboard focus now.</summary>
    internal bool HasFocus
        => Handle != IntPtr.Zero && (SDL.SDL_GetWindowFlags(Handle) & SDL.SDL_WindowFlags.SDL_WINDOW_INPUT_FOCUS) != 0;

    /// <summary>Sizes the client area and puts the window in or out of fullscreen.</summary>
    internal void Resize(int width, int height, bool fullScreen)
    {
        if (Handle == IntPtr.Zero)
        {
            return;
        }

        // The windowed size first: SDL keeps it for a fullscreen window and gives it back on leaving
        // fullscreen.
        SDL.SDL_SetWindowSize(Handle, width, height);
        SDL.SDL_SetWindowFullscreen(Handle, fullScreen);
    }

    /// <summary>
    /// Shows the device's back buffer in the window: its pixels are read back and copied, scaled to
    /// the client area, onto the window's surface.
    /// </summary>
    internal unsafe void Present(GraphicsDevice device)
    {
        int width = device.PresentationParameters.BackBufferWidth;
        int height = device.PresentationParameters.BackBufferHeight;
        if (Handle == IntPtr.Zero || width <= 0 || height <= 0)
        {
            return;
        }

        if (pixels.Length != width * height)
        {
            pixels = new Color[width * height];
        }

        device.GetBackBufferData(pixels);
        // The window's surface is asked for each time: SDL replaces it when the window is resized.
        IntPtr target = SDL.SDL_GetWindowSurface(Handle);
        if (target == IntPtr.Zero)
        {
            return;
        }

        fixed (Color* data = pixels)
        {
            // Colours are bytes R, G, B, A; XBGR8888 reads them so on little-endian machines, with the
            // alpha ignored as a window ignores it.
            IntPtr source = SDL.SDL_CreateSurfaceFrom(width, height, SDL.SDL_PixelFormat.SDL_PIXELFORMAT_XBGR8888,
                                                      (IntPtr)data, width * Marshal.SizeOf<Color>());
            if (source == IntPtr.Zero)
            {
                return;
            }

            SDL.SDL_BlitSurfaceScaled(source, IntPtr.Zero, target, IntPtr.Zero, SDL.SDL_ScaleMode.SDL_SCALEMODE_NEAREST);
            SDL.SDL_DestroySurface(source);
        }

        SDL.SDL_UpdateWindowSurface(Handle);
    }

    /// <summary>
    /// Waits for the display's next refresh after the last one waited for, as a present with vertical
    /// sync waits (a window surface has none of its own); a frame that came late does not wait.
    /// </summary>
    internal void WaitForRefresh()
    {
        TimeSpan next = lastRefresh + refreshInterval;
        TimeSpan now = refreshClock.Elapsed;
        if (now < next)
        {
            Thread.Sleep(next - now);
            lastRefresh = next;
        }
        else
        {
            lastRefresh = now;
        }
    }

    /// <summary>Closes the window, if it is open.</summary>
    internal void Close()
    {
        if (Handle != IntPtr.Zero)
        {
            SDL.SDL_DestroyWindow(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
