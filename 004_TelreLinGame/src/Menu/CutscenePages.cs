using Microsoft.Xna.Framework;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Text;

namespace TelreLin.Game.Menu;

public static class CutscenePages
{
    public const string SubtitleFont = "Maiandra14";

    /// <summary>The intro for chapter zero, a chapter's map cutscene otherwise,
    /// or null if the chapter has none.</summary>
    public static MenuPage? For(TomeMenu menu, int slot, int chapter, bool resume)
    {
        ArgumentNullException.ThrowIfNull(menu);
        // Chapter zero always gets the intro, whatever Cutscenes holds; any other chapter gets a
        // page only if Cutscenes has an entry for it.
        return chapter == 0 ? new IntroPage(menu, slot, resume) : (MenuPage?)
            (menu.Host.Cutscenes.GetValueOrDefault(chapter) is { } cutscene
                ? new MapCutscenePage(menu, slot, chapter, resume, cutscene) : null);
    }

    /// <summary>
    /// Pushes the chapter's cutscene page, or starts the chapter straight away if
    /// it has none.
    /// </summary>
    public static void Begin(TomeMenu menu, int slot, int chapter, bool resume)
    {
        // With no cutscene the chapter starts at once and is handed no narration.
        if (For(menu, slot, chapter, resume) is { } page) menu.Push(page);
        else menu.Host.Play(slot, chapter, resume, null);
    }

    /// <summary>A line of narration centred near the bottom of the screen, if
    /// there is one.</summary>
    internal static void Subtitles(MenuPicture picture, string text, Point screen, int wrap)
    {
        // Empty text, as Known gives for a key the localisation lacks, adds nothing. The wrap
        // width is kept at one or more however narrow the screen is.
        if (text.Length > 0)
            picture.ScreenTexts.Add(new MenuText(SubtitleFont, text,
                new(screen.X / 2f, screen.Y - 32f), TextAlignment.Center, Vector4.One,
                1f, Math.Max(1, wrap), true, true));
    }

    /// <summary>The chapter's name on the page with its title beneath; outside
    /// the intro a title longer than 64 characters is left out.</summary>
    internal static void ChapterTitle(MenuPicture picture, TomeMenu menu, int chapter, bool introRule = false)
    {
        picture.PageTexts.Add(new MenuText("MenuTitle", menu.Text(Chapters.NameKey(chapter)),
            new Vector2(512, 360), TextAlignment.Center, MenuPage.Ink));
        string title = menu.Text(Chapters.TitleKey(chapter));
        // The intro's title is always shown and never wrapped (wrap 0); elsewhere it wraps at 800
        // and is dropped past 64 characters.
        if (introRule || title.Length <= 64)
            picture.PageTexts.Add(new MenuText("MenuTitle", title,
                new Vector2(512, 480), TextAlignment.Center, MenuPage.Ink, Wrap: introRule ? 0 : 800));
    }

    /// <summary>
    /// A key's text, or nothing if the localisation never had it.
    /// </summary>
    internal static string Known(TomeMenu menu, string key) =>
        menu.Host.Strings.TryGetRaw(StringTable.Id(key), out _) ? menu.Text(key) : "";
}
