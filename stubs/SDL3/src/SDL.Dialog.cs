// A stand-in for SDL3-CS, the C# binding of SDL3: SDL's file dialogs, bound to the native SDL3.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>
    /// What a file dialog calls when it is answered, possibly on another thread.
    /// </summary>
    /// <param name="userdata">the pointer given to the dialog</param>
    /// <param name="filelist">a zero-ended array of UTF-8 paths (empty when cancelled), or zero
    /// when the dialog failed (<see cref="SDL_GetError"/> says why)</param>
    /// <param name="filter">the index of the chosen filter, -1 for none</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void SDL_DialogFileCallback(IntPtr userdata, IntPtr filelist, int filter);

    /// <summary>
    /// Opens the system's folder picker and returns at once; <paramref name="callback"/> gets the
    /// answer. The caller keeps the delegate alive until it has been called, and pumps events
    /// meanwhile.
    /// </summary>
    /// <param name="window">the window the dialog belongs to, or zero for none</param>
    /// <param name="default_location">the folder it starts in, or null</param>
    /// <param name="allow_many">whether more than one folder may be chosen</param>
    public static void SDL_ShowOpenFolderDialog(SDL_DialogFileCallback callback, IntPtr userdata, IntPtr window,
                                                string? default_location, bool allow_many)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ShowOpenFolderDialogNative(Marshal.GetFunctionPointerForDelegate(callback), userdata, window,
                                   default_location, allow_many);
    }

    /// <summary>SDL_ShowOpenFolderDialog itself, which takes the callback as a function pointer.</summary>
    [DllImport(Library, EntryPoint = "SDL_ShowOpenFolderDialog", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ShowOpenFolderDialogNative(IntPtr callback, IntPtr userdata, IntPtr window,
                                                           [MarshalAs(UnmanagedType.LPUTF8Str)] string? default_location,
                                                           [MarshalAs(UnmanagedType.U1)] bool allow_many);
}
