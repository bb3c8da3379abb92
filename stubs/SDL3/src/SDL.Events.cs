// A stand-in for SDL3-CS, the C# binding of SDL3: the event queue and the events the FNA stand-in
// reads (quit, window, keyboard, mouse, game pad), laid out as SDL3's C structs.
using System.Runtime.InteropServices;

namespace SDL3;

public static unsafe partial class SDL
{
    /// <summary>The kinds of event read here (the <c>type</c> of an <see cref="SDL_Event"/>).</summary>
    public enum SDL_EventType : uint
    {
        /// <summary>The application was asked to quit (its last window closed).</summary>
        SDL_EVENT_QUIT = 0x100,
        /// <summary>The window got the keyboard focus.</summary>
        SDL_EVENT_WINDOW_FOCUS_GAINED = 0x20E,
        /// <summary>The window lost the keyboard focus.</summary>
        SDL_EVENT_WINDOW_FOCUS_LOST = 0x20F,
        /// <summary>The user asked to close the window.</summary>
        SDL_EVENT_WINDOW_CLOSE_REQUESTED = 0x210,
        /// <summary>A key went down (also sent again on auto-repeat).</summary>
        SDL_EVENT_KEY_DOWN = 0x300,
        /// <summary>A key went up.</summary>
        SDL_EVENT_KEY_UP = 0x301,
        /// <summary>The mouse moved.</summary>
        SDL_EVENT_MOUSE_MOTION = 0x400,
        /// <summary>A mouse button went down.</summary>
        SDL_EVENT_MOUSE_BUTTON_DOWN = 0x401,
        /// <summary>A mouse button went up.</summary>
        SDL_EVENT_MOUSE_BUTTON_UP = 0x402,
        /// <summary>The mouse wheel turned.</summary>
        SDL_EVENT_MOUSE_WHEEL = 0x403,
        /// <summary>A game pad's stick or trigger moved.</summary>
        SDL_EVENT_GAMEPAD_AXIS_MOTION = 0x650,
        /// <summary>A game pad button went down.</summary>
        SDL_EVENT_GAMEPAD_BUTTON_DOWN = 0x651,
        /// <summary>A game pad button went up.</summary>
        SDL_EVENT_GAMEPAD_BUTTON_UP = 0x652,
        /// <summary>A game pad was plugged in (also sent for those present at start).</summary>
        SDL_EVENT_GAMEPAD_ADDED = 0x653,
        /// <summary>A game pad was unplugged.</summary>
        SDL_EVENT_GAMEPAD_REMOVED = 0x654,
    }

    /// <summary>A key event (SDL_KeyboardEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_KeyboardEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint windowID;
        public uint which;
        /// <summary>The key's place on the keyboard (a USB usage), whatever the layout.</summary>
        public uint scancode;
        /// <summary>What the key means in the current layout: its character, or the scancode with bit 30 set.</summary>
        public uint key;
        public ushort mod;
        public ushort raw;
        /// <summary>Non-zero when the key went down.</summary>
        public byte down;
        /// <summary>Non-zero for an auto-repeat.</summary>
        public byte repeat;
    }

    /// <summary>A mouse movement (SDL_MouseMotionEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_MouseMotionEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint windowID;
        public uint which;
        /// <summary>The buttons held, one bit per button.</summary>
        public uint state;
        /// <summary>The position in the window.</summary>
        public float x, y;
        /// <summary>The movement since the last event.</summary>
        public float xrel, yrel;
    }

    /// <summary>A mouse button event (SDL_MouseButtonEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_MouseButtonEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint windowID;
        public uint which;
        /// <summary>1 left, 2 middle, 3 right, 4 and 5 the side buttons.</summary>
        public byte button;
        public byte down;
        public byte clicks;
        public byte padding;
        /// <summary>The position in the window.</summary>
        public float x, y;
    }

    /// <summary>A mouse wheel event (SDL_MouseWheelEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_MouseWheelEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint windowID;
        public uint which;
        /// <summary>The turn, in notches (positive y away from the user).</summary>
        public float x, y;
        /// <summary>1 when the system flips the wheel's direction.</summary>
        public uint direction;
        public float mouse_x, mouse_y;
    }

    /// <summary>A game pad that came or went (SDL_GamepadDeviceEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_GamepadDeviceEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        /// <summary>The pad's joystick instance id.</summary>
        public uint which;
    }

    /// <summary>A game pad's axis moved (SDL_GamepadAxisEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_GamepadAxisEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint which;
        /// <summary>An SDL_GamepadAxis: left x, left y, right x, right y, left trigger, right trigger.</summary>
        public byte axis;
        public byte padding1, padding2, padding3;
        /// <summary>-32768 to 32767 for a stick (down and right positive), 0 to 32767 for a trigger.</summary>
        public short value;
        public ushort padding4;
    }

    /// <summary>A game pad's button went down or up (SDL_GamepadButtonEvent).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_GamepadButtonEvent
    {
        public SDL_EventType type;
        public uint reserved;
        public ulong timestamp;
        public uint which;
        /// <summary>An <see cref="SDL_GamepadButton"/>.</summary>
        public byte button;
        public byte down;
        public byte padding1, padding2;
    }

    /// <summary>Any event: the union SDL_Event, 128 bytes, whose first field is its type.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 128)]
    public struct SDL_Event
    {
        /// <summary>An <see cref="SDL_EventType"/>, which says which member holds the event.</summary>
        [FieldOffset(0)] public uint type;
        [FieldOffset(0)] public SDL_KeyboardEvent key;
        [FieldOffset(0)] public SDL_MouseMotionEvent motion;
        [FieldOffset(0)] public SDL_MouseButtonEvent button;
        [FieldOffset(0)] public SDL_MouseWheelEvent wheel;
        [FieldOffset(0)] public SDL_GamepadDeviceEvent gdevice;
        [FieldOffset(0)] public SDL_GamepadAxisEvent gaxis;
        [FieldOffset(0)] public SDL_GamepadButtonEvent gbutton;
    }

    /// <summary>Gathers the pending input from the system into the event queue (also what keeps dialogs going).</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_PumpEvents();

    /// <summary>Takes the next event off the queue, pumping first.</summary>
    /// <returns>false when the queue is empty</returns>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_PollEvent(out SDL_Event @event);
}
