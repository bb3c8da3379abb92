/*
 * Turns text such as "Fire | Water" into element or status flag values. It splits on '|' or ','
 * and ORs together the bits of each trimmed part. Each part is looked up case-insensitively in its
 * own table, so Cold sets a different bit for elements than for statuses, and a part that matches
 * no name may instead be an invariant integer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.AI.Fuzzy;

/// <summary>
/// The element and status names the formulas spell out in plain text.
/// </summary>
internal static class FuzzyNames
{
    /// <summary>
    /// Several names share one value, such as Earth and Physical, so either spelling sets the same
    /// bit.
    /// </summary>
    private static readonly Dictionary<string, int> ElementNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["None"] = 0,

        ["Earth"] = 1,
        ["Physical"] = 1,
        ["Water"] = 2,
        ["Cold"] = 4,
        ["Fire"] = 8,
        ["Lightning"] = 16,
        ["Arcane"] = 32,
        ["Life"] = 64,
        ["Shield"] = 128,
        ["Ice"] = 256,
        ["Steam"] = 512,
        ["Poison"] = 1024,

        ["Offensive"] = 65343,
        ["Defensive"] = 176,
        ["All"] = 65535,
        ["Magick"] = 65535,
        ["Basic"] = 255,
        ["Instant"] = 881,
        ["InstantPhysical"] = 369,
        ["InstantNonPhysical"] = 624,
        ["StatusEffects"] = 1614,
        ["ShieldElements"] = 224,
        ["PhysicalElements"] = 257,
        ["Beams"] = 96,
    };

    private static readonly Dictionary<string, int> StatusNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["None"] = 0,
        ["Burning"] = 1,
        ["Wet"] = 2,
        ["Frozen"] = 4,
        ["Cold"] = 8,
        ["Poisoned"] = 16,
        ["Healing"] = 32,
        ["Life"] = 32,
        ["Greased"] = 64,
        ["Steamed"] = 128,
        ["Bleeding"] = 256,
        ["NumberOfTypes"] = 512,
    };

    public static Elements Elements(string text) => (Elements)Flags(text, ElementNames, "element");

    /// <summary>
    /// The cast through short keeps only the low 16 bits of the combined value.
    /// </summary>
    public static StatusEffects Status(string text) => (StatusEffects)(short)Flags(text, StatusNames, "status");

    private static int Flags(string text, Dictionary<string, int> names, string what)
    {
        var value = 0;
        foreach (var part in text.Split('|', ','))
        {
            var name = part.Trim();
            // "fire,3" gives 8 | 3 = 11. An empty text, or an empty part between separators,
            // matches neither and throws a FormatException.
            if (names.TryGetValue(name, out var bits) || int.TryParse(name, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out bits))
                value |= bits;
            else
                throw new FormatException($"no {what} \"{name}\"");
        }
        return value;
    }
}
