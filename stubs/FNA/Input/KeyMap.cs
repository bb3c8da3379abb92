// A stand-in for FNA (the XNA 4.0 framework): SDL3's key codes turned into XNA's keys.
namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// Turns an SDL key into an XNA <see cref="Keys"/>. As FNA does by default, a key that types a
/// character is named by that character in the current layout (the key code), so Q is Q on any
/// layout; other keys are named by their place (the scancode).
/// </summary>
internal static class KeyMap
{
    /// <summary>Set in SDL key codes that are a scancode rather than a character.</summary>
    private const uint ScancodeMask = 1u << 30;

    /// <summary>The XNA key for an SDL key code and scancode, <see cref="Keys.None"/> for one XNA has no name for.</summary>
    public static Keys FromSdl(uint keycode, uint scancode)
    {
        if ((keycode & ScancodeMask) == 0)
        {
            Keys named = FromCharacter(keycode);
            if (named != Keys.None)
            {
                return named;
            }
        }

        return FromScancode(scancode);
    }

    /// <summary>The key that types <paramref name="c"/> (SDL's key codes for such keys are their lower-case character).</summary>
    private static Keys FromCharacter(uint c) => c switch
    {
        >= 'a' and <= 'z' => Keys.A + (int)(c - 'a'),
        >= '0' and <= '9' => Keys.D0 + (int)(c - '0'),
        '\b' => Keys.Back,
        '\t' => Keys.Tab,
        '\r' => Keys.Enter,
        0x1B => Keys.Escape,
        ' ' => Keys.Space,
        0x7F => Keys.Delete,
        ';' => Keys.OemSemicolon,
        '=' => Keys.OemPlus,
        '+' => Keys.OemPlus,
        ',' => Keys.OemComma,
        '-' => Keys.OemMinus,
        '.' => Keys.OemPeriod,
        '/' => Keys.OemQuestion,
        '`' => Keys.OemTilde,
        '[' => Keys.OemOpenBrackets,
        '\\' => Keys.OemPipe,
        ']' => Keys.OemCloseBrackets,
        '\'' => Keys.OemQuotes,
        _ => Keys.None,
    };

    /// <summary>The key at a place on the keyboard (SDL scancodes are USB HID usages).</summary>
    private static Keys FromScancode(uint s) => s switch
    {
        >= 4 and <= 29 => Keys.A + (int)(s - 4),
        >= 30 and <= 38 => Keys.D1 + (int)(s - 30),
        39 => Keys.D0,
        40 => Keys.Enter,
        41 => Keys.Escape,
        42 => Keys.Back,
        43 => Keys.Tab,
        44 => Keys.Space,
        45 => Keys.OemMinus,
        46 => Keys.OemPlus,
        47 => Keys.OemOpenBrackets,
        48 => Keys.OemCloseBrackets,
        49 => Keys.OemPipe,
        50 => Keys.OemPipe,
        51 => Keys.OemSemicolon,
        52 => Keys.OemQuotes,
        53 => Keys.OemTilde,
        54 => Keys.OemComma,
        55 => Keys.OemPeriod,
        56 => Keys.OemQuestion,
        57 => Keys.CapsLock,
        >= 58 and <= 69 => Keys.F1 + (int)(s - 58),
        70 => Keys.PrintScreen,
        71 => Keys.Scroll,
        72 => Keys.Pause,
        73 => Keys.Insert,
        74 => Keys.Home,
        75 => Keys.PageUp,
        76 => Keys.Delete,
        77 => Keys.End,
        78 => Keys.PageDown,
        79 => Keys.Right,
        80 => Keys.Left,
        81 => Keys.Down,
        82 => Keys.Up,
        83 => Keys.NumLock,
        84 => Keys.Divide,
        85 => Keys.Multiply,
        86 => Keys.Subtract,
        87 => Keys.Add,
        88 => Keys.Enter,
        >= 89 and <= 97 => Keys.NumPad1 + (int)(s - 89),
        98 => Keys.NumPad0,
        99 => Keys.Decimal,
        100 => Keys.OemBackslash,
        101 => Keys.Apps,
        >= 104 and <= 115 => Keys.F13 + (int)(s - 104),
        116 => Keys.Execute,
        117 => Keys.Help,
        119 => Keys.Select,
        127 => Keys.VolumeMute,
        128 => Keys.VolumeUp,
        129 => Keys.VolumeDown,
        133 => Keys.Separator,
        224 => Keys.LeftControl,
        225 => Keys.LeftShift,
        226 => Keys.LeftAlt,
        227 => Keys.LeftWindows,
        228 => Keys.RightControl,
        229 => Keys.RightShift,
        230 => Keys.RightAlt,
        231 => Keys.RightWindows,
        _ => Keys.None,
    };
}
