// A stand-in for SDL3-CS, the C# binding of SDL3: the window, its surface and the cursor, bound to
// the native SDL3.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>The state and kind of a window, as SDL's 64-bit <c>SDL_WindowFlags</c>.</summary>
    [Flags]
    public enum SDL_WindowFlags : ulong
    {
        /// <summary>The window fills its display.</summary>
        SDL_WINDOW_FULLSCREEN = 0x1,
        /// <summary>The window has the keyboard focus.</summary>
        SDL_WINDOW_INPUT_FOCUS = 0x200,
    }

    /// <summary>The layout of a surface's pixels.</summary>
    public enum SDL_PixelFormat : uint
    {
        /// <summary>32 bits with red in the low byte and the high byte unused: bytes R, G, B, x in
        /// little-endian memory, so XNA's colours show as they are, with their alpha ignored.</summary>
        SDL_PIXELFORMAT_XBGR8888 = 0x16561804,
    }

    /// <summary>How a scaled blit samples its source.</summary>
    public enum SDL_ScaleMode
    {
        /// <summary>The nearest pixel.</summary>
        SDL_SCALEMODE_NEAREST = 0,
    }

    /// <summary>Creates a window, shown.</summary>
    /// <returns>the window, or zero on failure (<see cref="SDL_GetError"/> says why)</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_CreateWindow([MarshalAs(UnmanagedType.LPUTF8Str)] string title, int w, int h, SDL_WindowFlags flags);

    /// <summary>Closes a window and frees its surface.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_DestroyWindow(IntPtr window);

    /// <summary>Sets a window's caption.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetWindowTitle(IntPtr window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);

    /// <summary>Sets the size of a window's client area.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetWindowSize(IntPtr window, int w, int h);

    /// <summary>The size of a window's client area, in screen coordinates.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_GetWindowSize(IntPtr window, out int w, out int h);

    /// <summary>Puts a window into fullscreen or takes it out.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetWindowFullscreen(IntPtr window, [MarshalAs(UnmanagedType.U1)] bool fullscreen);

    /// <summary>A window's current state.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern SDL_WindowFlags SDL_GetWindowFlags(IntPtr window);

    /// <summary>The surface that stands for a window's client area in software drawing.</summary>
    /// <returns>the surface (the window owns it), or zero on failure</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_GetWindowSurface(IntPtr window);

    /// <summary>Shows what was drawn into the window's surface.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_UpdateWindowSurface(IntPtr window);

    /// <summary>A surface over pixels the caller owns and keeps alive (nothing is copied).</summary>
    /// <returns>the surface, or zero on failure</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_CreateSurfaceFrom(int width, int height, SDL_PixelFormat format, IntPtr pixels, int pitch);

    /// <summary>Frees a surface made by <see cref="SDL_CreateSurfaceFrom"/>.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_DestroySurface(IntPtr surface);

    /// <summary>Copies one surface onto another, converting and scaling; zero rectangles mean the whole surface.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_BlitSurfaceScaled(IntPtr src, IntPtr srcrect, IntPtr dst, IntPtr dstrect, SDL_ScaleMode scaleMode);

    /// <summary>Shows the mouse cursor.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_ShowCursor();

    /// <summary>Hides the mouse cursor.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_HideCursor();
}
