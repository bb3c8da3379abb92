using System.Collections.Generic;

namespace TelreLin.Engine.Scripting;

/// <summary>The campaign chapter lists. <c>Next</c>: next chapter, <c>null</c> at the end of
/// its chain.</summary>
public static class Campaign
{
    /// <summary>The story chapter maps in order.</summary>
    public static IReadOnlyList<string> Chapters { get; } =
    [
        "Levels/Wizard_Castle.lvl", "Levels/Mountaindale.lvl", "Levels/Highlands.lvl", "Levels/Havindr.lvl",
        "Levels/Battlefield.lvl", "Levels/EndOfWorld.lvl", "Levels/Wizard_Castle2.lvl", "Levels/Mines.lvl",
        "Levels/Swamp.lvl", "Levels/Niflheim.lvl", "Levels/Ruins.lvl", "Levels/EndOfWorld2.lvl",
    ];

    /// <summary>The Mythos (Tsar) chapters in story order.</summary>
    public static IReadOnlyList<string> Mythos { get; } =
    [
        "Levels/Tsar/Tsar_WizardCastle.lvl", "Levels/Tsar/Tsar_Mountaindale.lvl", "Levels/Tsar/Tsar_Rlyeh.lvl",
    ];

    /// <summary>The dungeon challenge maps.</summary>
    public static IReadOnlyList<string> Dungeons { get; } =
    [
        "Levels/Challenges/ch_dungeons_ch1.lvl", "Levels/Challenges/ch_dungeons_ch2.lvl",
    ];

    /// <summary>The map after <paramref name="chapter"/> within its own chain (story, Mythos or
    /// dungeons, compared ignoring case); null at a chain's end or for an unknown map.</summary>
    public static string? Next(string chapter)
    {
        ArgumentNullException.ThrowIfNull(chapter);

        // The chains are searched in this order and the first match wins.
        foreach (IReadOnlyList<string> chain in new[] { Chapters, Mythos, Dungeons })
        {
            int at = IndexOf(chain, chapter);
            // The last map of a chain gives null; it never moves on to the first map of the next
            // chain. For example, "levels/mines.lvl" gives "Levels/Swamp.lvl".
            if (at >= 0) return at + 1 < chain.Count ? chain[at + 1] : null;
        }
        return null;
    }

    private static int IndexOf(IReadOnlyList<string> list, string chapter)
    {
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i], chapter, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
