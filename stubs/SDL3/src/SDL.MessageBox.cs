// A stand-in for SDL3-CS, the C# binding of SDL3: SDL's message boxes, bound to the native SDL3.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>The kind of a message box, which chooses its icon.</summary>
    [Flags]
    public enum SDL_MessageBoxFlags : uint
    {
        /// <summary>An error box.</summary>
        SDL_MESSAGEBOX_ERROR = 0x10,
        /// <summary>An information box.</summary>
        SDL_MESSAGEBOX_INFORMATION = 0x40,
    }

    /// <summary>Which key presses a message box button.</summary>
    [Flags]
    public enum SDL_MessageBoxButtonFlags : uint
    {
        /// <summary>Return presses this button.</summary>
        SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT = 0x1,
        /// <summary>Escape presses this button.</summary>
        SDL_MESSAGEBOX_BUTTON_ESCAPEKEY_DEFAULT = 0x2,
    }

    /// <summary>One button of a message box, laid out as SDL's C struct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_MessageBoxButtonData
    {
        /// <summary>The keys that press it.</summary>
        public SDL_MessageBoxButtonFlags flags;
        /// <summary>The number <see cref="SDL_ShowMessageBox"/> answers when it is pressed.</summary>
        public int buttonID;
        /// <summary>Its label, as a zero-ended UTF-8 string.</summary>
        public byte* text;
    }

    /// <summary>A message box with its buttons, laid out as SDL's C struct.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_MessageBoxData
    {
        /// <summary>Its kind.</summary>
        public SDL_MessageBoxFlags flags;
        /// <summary>The window it belongs to, or zero for none.</summary>
        public IntPtr window;
        /// <summary>Its title, as a zero-ended UTF-8 string.</summary>
        public byte* title;
        /// <summary>Its text, as a zero-ended UTF-8 string.</summary>
        public byte* message;
        /// <summary>How many entries <see cref="buttons"/> points at.</summary>
        public int numbuttons;
        /// <summary>The buttons, kept pinned while the box shows.</summary>
        public SDL_MessageBoxButtonData* buttons;
        /// <summary>Its colours, or zero for the system's.</summary>
        public IntPtr colorScheme;
    }

    /// <summary>Shows a message box and waits until one of its buttons is pressed.</summary>
    /// <param name="messageboxdata">the box</param>
    /// <param name="buttonid">set to the pressed button's <see cref="SDL_MessageBoxButtonData.buttonID"/>
    /// (-1 when the box was closed without a button)</param>
    /// <returns>true if the box was shown; <see cref="SDL_GetError"/> says why not.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_ShowMessageBox(ref SDL_MessageBoxData messageboxdata, ref int buttonid);

    /// <summary>Shows a message box with one OK button and waits until it is closed.</summary>
    /// <param name="window">the window it belongs to, or zero for none</param>
    /// <returns>true if the box was shown; <see cref="SDL_GetError"/> says why not.</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_ShowSimpleMessageBox(SDL_MessageBoxFlags flags, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, [MarshalAs(UnmanagedType.LPUTF8Str)] string message, IntPtr window);
}
