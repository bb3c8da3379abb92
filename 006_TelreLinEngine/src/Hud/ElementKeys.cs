using TelreLin.Engine.Input;
using TelreLin.Gameplay.Spells;

using System;
using System.Collections.Generic;
using System.Linq;

namespace TelreLin.Engine.Hud;

/// <summary>
/// The row of element keys on the HUD bar, one per element. Each key keeps a saturation and an intensity.
/// A key dims while its element is disabled. After a press it is held at half saturation for a cooldown,
/// then flashes brighter for a moment before it settles back. <see cref="Layout"/> gives each key's
/// element, the binding that casts it, where it sits along the bar and its row.
/// </summary>
public sealed class ElementKeys
{
    /// <summary>The element keys' layout, one per key: its element, the binding that casts it, its X along
    /// the bar and its row.</summary>
    public static readonly (Elements Element, KeyboardBindings Key, float X, int Row)[] Layout =
    [
        (Elements.Water,     KeyboardBindings.Water,      40,  0),
        (Elements.Lightning, KeyboardBindings.Lightning,  65,  1),
        (Elements.Life,      KeyboardBindings.Life,       90,  0),
        (Elements.Arcane,    KeyboardBindings.Arcane,    115,  1),
        (Elements.Shield,    KeyboardBindings.Shield,    140,  0),
        (Elements.Earth,     KeyboardBindings.Earth,     165,  1),
        (Elements.Cold,      KeyboardBindings.Cold,      190,  0),
        (Elements.Fire,      KeyboardBindings.Fire,      215,  1),
    ];

    /// <summary>How long a key stays pushed in once it goes (seconds); while it does, its saturation is held
    /// at <see cref="DimSaturation"/> at most.</summary>
    public const float Cooldown = 0.125f;

    /// <summary>How long a key flashes once its cooldown runs out (seconds).</summary>
    public const float FlashTime = 0.125f;

    /// <summary>How fast a flashing key's intensity rises (per second).</summary>
    public const float FlashRise = 20f;

    /// <summary>The most a flashing key's intensity rises to.</summary>
    public const float FlashCap = 20f;

    /// <summary>The colour boost of a flashing key.</summary>
    public const float FlashColour = 4f;

    /// <summary>How fast a key earns its saturation back once it is neither disabled, pushed in nor
    /// flashing (per second).</summary>
    public const float SettleSpeed = 10f;

    /// <summary>How fast a disabled key greys out, and how fast a flashing one regains its saturation (per
    /// second).</summary>
    public const float GreySpeed = 4f;

    /// <summary>The most saturation a key shows while it is pushed in.</summary>
    public const float DimSaturation = 0.5f;

    // Each key's state: saturation 0..1, intensity (past 1 while it flashes), the cooldown left and the
    // flash left.
    private readonly (float, float, float, float)[] keys = Layout.Select(_ => (1f, 1f, 0f, 0f)).ToArray();

    /// <summary>One key's <c>(Saturation, Intensity)</c> this frame; <c>(1, 1)</c> for an element without a
    /// key.</summary>
    public (float Saturation, float Intensity) this[Elements element]
    {
        get
        {
            // An element not equal to one of Layout's elements finds no index and reads as a plain
            // key.
            var i = Array.FindIndex(Layout, k => k.Element == element);
            return i < 0 ? (1f, 1f) : (keys[i].Item1, keys[i].Item2);
        }
    }

    /// <summary>A key went in: arm its cooldown.</summary>
    public void Press(Elements element)
    {
        var i = Array.FindIndex(Layout, k => k.Element == element);

        if (i >= 0)
        {
            // Pressing again restarts the cooldown; the saturation is only pulled down at the next
            // Update.
            keys[i].Item3 = Cooldown;
        }
    }

    /// <summary>Tick them all. A key whose element is disabled greys out towards nothing, its intensity cut
    /// back to 1. A key in its cooldown is held at <see cref="DimSaturation"/> and starts its flash when the
    /// cooldown runs out. A flashing key brightens up to <see cref="FlashCap"/> and regains its saturation.
    /// Otherwise it settles to full saturation and plain intensity.</summary>
    public void Update(float dt, Elements disabled)
    {
        for (var i = 0; i < keys.Length; i++)
        {
            ref var key = ref keys[i];

            // Disabled wins over a running cooldown or flash, and neither ticks down meanwhile, so
            // they resume once the element is enabled again.
            if ((disabled & Layout[i].Element) != 0)
            {
                // At 4 per second a fully saturated key greys out in 0.25 s.
                key.Item1 = MathF.Max(0f, key.Item1 - GreySpeed * dt);
                key.Item2 = MathF.Min(key.Item2, 1f);
            }
            else if (key.Item3 > 0f)
            {
                key.Item1 = MathF.Min(key.Item1, DimSaturation);
                key.Item3 -= dt;
                // The flash is armed only on the tick the cooldown runs out and is zeroed before
                // that, so a press during a flash cancels it.
                key.Item4 = key.Item3 <= 0f ? FlashTime : 0f;
            }
            else if (key.Item4 > 0f)
            {
                key.Item4 -= dt;
                // A flash lasts about 0.125 s, so intensity rises about 2.5 above where it
                // started, e.g. from 1 to about 3.5, and stays well short of the cap.
                key.Item2 = MathF.Min(FlashCap, key.Item2 + FlashRise * dt);
                // From the held 0.5, 0.125 s at 4 per second brings saturation back to 1.
                key.Item1 = MathF.Min(1f, key.Item1 + GreySpeed * dt);
            }
            else
            {
                // A fully grey key comes back in 0.1 s.
                key.Item1 = MathF.Min(1f, key.Item1 + SettleSpeed * dt);
                // Intensity left over from a flash drops to 1 at once rather than fading.
                key.Item2 = MathF.Min(key.Item2, 1f);
            }
        }
    }

    /// <summary>The bar's keys, one per element, each with the glyph of whichever control casts its
    /// element.</summary>
    public void Write(ControlBindings bindings, List<ElementKey> into)
    {
        // Both are checked before anything is added.
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(into);

        for (var i = 0; i < Layout.Length; i++)
        {
            var (element, key, x, row) = Layout[i];
            // Appends in Layout order without clearing into.
            into.Add(new(element, Label(bindings[key]), x, row, keys[i].Item1, keys[i].Item2));
        }
    }

    /// <summary>Which glyph a binding shows: the mouse button's name, else the key's name, with a digit key
    /// ("D1") shown as its digit ("1").</summary>
    public static string Label(ControlBinding binding) => binding.Mouse == 0
        ? binding.Key.ToString() is { Length: 2 } s && s[0] == 'D' && char.IsDigit(s[1])
            ? s[1..]
            : binding.Key.ToString()
        : binding.Mouse.ToString();
}
