// A stand-in for FNA (the XNA 4.0 framework): a snapshot of the keyboard.
namespace Microsoft.Xna.Framework.Input;

/// <summary>
/// Which keys were down at one moment: a value, so a state kept from the last frame stays as it
/// was while the keyboard goes on changing. The default value has no key down.
/// </summary>
public readonly struct KeyboardState : IEquatable<KeyboardState>
{
    // One bit per key value (0 to 255), four words of 64 bits, as XNA packs its keyboard state.
    private readonly ulong keys0, keys1, keys2, keys3;

    /// <summary>A state with the given keys down (the others up).</summary>
    public KeyboardState(params Keys[] keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        foreach (Keys key in keys)
        {
            int bit = (int)key;
            // Keys outside the 256 a keyboard state holds are ignored, as XNA ignores them.
            if (bit is < 0 or > 255 || key == Keys.None)
            {
                continue;
            }

            ulong mask = 1UL << (bit & 63);
            switch (bit >> 6)
            {
                case 0: keys0 |= mask; break;
                case 1: keys1 |= mask; break;
                case 2: keys2 |= mask; break;
                default: keys3 |= mask; break;
            }
        }
    }

    /// <summary>Whether <paramref name="key"/> is down.</summary>
    public bool IsKeyDown(Keys key)
    {
        int bit = (int)key;
        if (bit is < 0 or > 255)
        {
            return false;
        }

        ulong word = (bit >> 6) switch { 0 => keys0, 1 => keys1, 2 => keys2, _ => keys3 };
        return (word & (1UL << (bit & 63))) != 0;
    }

    /// <summary>The keys that are down, lowest value first (empty when none is).</summary>
    public Keys[] GetPressedKeys()
    {
        var pressed = new List<Keys>();
        for (int bit = 1; bit < 256; bit++)
        {
            if (IsKeyDown((Keys)bit))
            {
                pressed.Add((Keys)bit);
            }
        }

        return pressed.ToArray();
    }

    /// <summary>Whether both states have the same keys down.</summary>
    public bool Equals(KeyboardState other)
        => keys0 == other.keys0 && keys1 == other.keys1 && keys2 == other.keys2 && keys3 == other.keys3;

    /// <inheritdoc/>
    public override bool Equals(object? obj) => obj is KeyboardState other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(keys0, keys1, keys2, keys3);
}
