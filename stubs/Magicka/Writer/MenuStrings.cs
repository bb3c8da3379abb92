// The stand-in Magicka install's writer (see Program.cs): the English words of the menus and the HUD.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TelreLin.Engine.Hud;
using TelreLin.Gameplay.Spells;

namespace TelreLin.StandIn;

/// <summary>
/// The English words the menus, the loading screen and the HUD show, in a string table of the
/// stand-in's own (<c>Languages/eng/menu.loctable.xml</c>; every table of a language folder is
/// merged). The words are plain stand-ins, written for this install. The chapters' names and titles
/// are the levels' own strings, written with the levels.
/// </summary>
internal static partial class MenuStrings
{
    /// <summary>The keys the pages, the boxes, the pause menu and the level's ending show.</summary>
    private static readonly (string Key, string Text)[] Words =
    [
        ("#menu_main_01", "New game"), ("#menu_main_02", "Side roads"), ("#menu_main_03", "Arena"),
        ("#menu_main_05", "Together"), ("#store_dlc", "More to come"), ("#menu_main_06", "Options"),
        ("#menu_main_07", "Quit"),
        ("#add_menu_newcamp", "New campaign"), ("#add_menu_start", "Start"), ("#add_menu_yes", "Yes"),
        ("#add_menu_no", "No"), ("#add_menu_ok", "OK"), ("#add_menu_restart", "Restart"),
        ("#add_menu_rus", "Are you sure?"), ("#add_menu_rus_del", "Delete this campaign?"),
        ("#add_menu_rus_quit", "Leave the game?"), ("#add_menu_rus_quitlev", "Leave this chapter?"),
        ("#chapter_notification", "Going to another chapter drops the checkpoint. Go on?"),
        ("#tooltip_lobby_level", "Where the chapter begins"), ("#menu_resume", "Back to the game"),
        ("#menu_opt_01", "Game"), ("#menu_opt_03", "Sound"), ("#menu_opt_04", "Graphics"),
        ("#menu_opt_12", "Game options"), ("#menu_opt_08", "Sound options"), ("#menu_opt_10", "Graphics options"),
        ("#menu_opt_game_02", "Damage numbers"), ("#menu_opt_game_03", "Health bars"),
        ("#menu_opt_game_04", "Spell wheel"), ("#menu_opt_game_05", "Language"),
        ("#menu_opt_alt_01", "On"), ("#menu_opt_alt_02", "Off"), ("#menu_opt_alt_03", "Enemies only"),
        ("#menu_opt_sfx_01", "Music"), ("#menu_opt_sfx_02", "Sound effects"),
        ("#menu_opt_gfx_01", "In a window"), ("#menu_opt_gfx_02", "Resolution"), ("#menu_vsync", "Vertical sync"),
        ("#network_23", "Loading"), ("#tip", "Tip: "),
        ("#cut_press_skip", "#1; to skip"),
        ("#add_game_victory", "Won"), ("#add_game_level_complete", "Chapter done"), ("#add_game_defeated", "Fallen"),
        ("#mouse_left", "Left button"), ("#mouse_middle", "Middle button"), ("#mouse_right", "Right button"),
        ("#mouse_4", "Button 4"), ("#mouse_5", "Button 5"), ("#mouse_scroll_up", "Wheel up"),
        ("#mouse_scroll_down", "Wheel down"),
    ];

    /// <summary>The intro's lines: the opening one, one under each of its six slides, and the
    /// closing one the first chapter is handed.</summary>
    private static readonly string[] Intro =
    [
        "This is a stand-in story.", "A small castle stood on a hill.", "Wizards lived in it.",
        "They studied the elements.", "One day the hall grew quiet.", "A new wizard was called.",
        "The road began at the gate.", "Go, and find out what comes next.",
    ];

    /// <summary>The prompts over what can be interacted with, by <c>InteractType</c> from 1.</summary>
    private static readonly string[] Interactions =
        ["Pick up", "Use", "Next", "Push", "Pull", "Boost", "Look", "Talk", "Interact", "Activate", "Attack", "Break free"];

    /// <summary>The table as the game reads it: one worksheet whose rows hold a key and its text.</summary>
    public static string Table()
    {
        List<(string Key, string Text)> rows = [.. Words];
        rows.AddRange(Intro.Select((line, i) => ($"#cutscene_intro{i}", line)));
        // The loading screen picks one of 22 tips at random.
        rows.AddRange(Enumerable.Range(1, 22).Select(tip => ($"#tip{tip:D2}", $"Stand-in tip number {tip}.")));
        rows.AddRange(Interactions.Select((word, i) => ($"#interact_{i + 1:D2}", word)));
        // The hints name an element or a magick by its key; the words are their names spelt out.
        rows.AddRange(Enum.GetValues<Elements>().Select(e => (TutorialHints.ElementKey(e), Spelt(e.ToString())))
            .Where(row => row.Item1 != null)!);
        rows.AddRange(Enum.GetValues<MagickType>().Where(m => m != MagickType.None)
            .Select(m => (MagickHint.NameKey(m), Spelt(m.ToString()))));
        var table = new XElement("Table", rows.DistinctBy(row => row.Key).Select(row =>
            new XElement("Row", new XElement("Cell", row.Key), new XElement("Cell", row.Text))));
        return new XDocument(new XElement("Workbook", new XElement("Worksheet", table))).ToString() + "\n";
    }

    /// <summary>A name in words: "ThunderBolt" is "Thunder bolt".</summary>
    private static string Spelt(string name) =>
        Capitals().Replace(name, " $1").Trim() is var words && words.Length > 0
            ? words[..1] + words[1..].ToLower(CultureInfo.InvariantCulture) : words;

    [GeneratedRegex("([A-Z0-9]+)")]
    private static partial Regex Capitals();
}
