// A stand-in for SDL3-CS, the C# binding of SDL3: only the SDL3 calls TelreLin makes, declared
// against the native SDL3 library ("SDL3", shipped by the ppy.SDL3-CS package), so each call does
// the real work.
using System.Runtime.InteropServices;

namespace SDL3;

/// <summary>
/// The SDL3 functions, structures and enums the project calls, in SDL3-CS's form: one static
/// class named <c>SDL</c> whose members keep SDL's C names.
/// </summary>
public static unsafe partial class SDL
{
    /// <summary>The native library every import binds to (libSDL3.so, SDL3.dll).</summary>
    private const string Library = "SDL3";

    /// <summary>The subsystems <see cref="SDL_InitSubSystem"/> starts, as SDL's <c>SDL_InitFlags</c>.</summary>
    [Flags]
    public enum SDL_InitFlags : uint
    {
        /// <summary>Windows, displays, message boxes and dialogs; implies the events subsystem.</summary>
        SDL_INIT_VIDEO = 0x20,
        /// <summary>Game pads; implies the joystick subsystem.</summary>
        SDL_INIT_GAMEPAD = 0x2000,
    }

    /// <summary>Starts the given subsystems (counted: each start needs its own quit).</summary>
    /// <returns>true on success; <see cref="SDL_GetError"/> says why not.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_InitSubSystem(SDL_InitFlags flags);

    /// <summary>Stops the given subsystems once for each start.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_QuitSubSystem(SDL_InitFlags flags);

    /// <summary>Sets a configuration hint, read by SDL (and the libraries on it) when they start.</summary>
    /// <returns>true if the hint was set.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>The message of the last error SDL reported on this thread ("" when none).</summary>
    public static string SDL_GetError() => Marshal.PtrToStringUTF8(GetErrorNative()) ?? "";

    /// <summary>
    /// SDL_GetError itself: the string it returns belongs to SDL, so it is read here and never
    /// freed (a <c>string</c> return would free it).
    /// </summary>
    [DllImport(Library, EntryPoint = "SDL_GetError", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr GetErrorNative();
}
