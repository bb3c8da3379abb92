using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;
using Localization = TelreLin.Content.Localization;
using GameSettings = TelreLin.Game.Install.GameSettings;
using HealthBarOption = TelreLin.Engine.Hud.HealthBarOption;
using MenuAtlas = TelreLin.Engine.Rendering.MenuAtlas;
using MenuPicture = TelreLin.Engine.Rendering.MenuPicture;
using MenuSprite = TelreLin.Engine.Rendering.MenuSprite;
using TextAlignment = TelreLin.Engine.Text.TextAlignment;
using MenuPage = TelreLin.Game.Menu.MenuPage;

namespace TelreLin.Game.Menu;

/// <summary>
/// Change Settings sub-menus - one label per row, each row its own value cycled left and right or
/// chosen from a list - walked and drawn by the same page as every other menu.
/// </summary>
public sealed class SettingsPage : MenuPage
{
    /// <summary>
    /// Rows are laid out in menu space: row i sits at Top + i * Step, its label right-aligned to
    /// LabelX and its value left-aligned from ValueX.
    /// </summary>
    public const float Top = 341f;
    public const float Step = 48f;
    public const float LabelX = 512f;
    public const float ValueX = 552f;
    public const float RangeMiddle = 40f;

    readonly string title;
    readonly IReadOnlyList<SettingRow> rows;

    SettingsPage(TomeMenu menu, string title, Func<SettingsPage, IReadOnlyList<SettingRow>> rows) : base(menu)
    {
        this.title = title;
        // The row builder receives this page, so its lambdas can reach the page's text helpers and
        // its menu.
        this.rows = rows(this);
        for (int i = 0; i < this.rows.Count; i++)
        {
            SettingRow row = this.rows[i];
            // Turning a row hands the changed settings to the host. Rows without Turn, such as the
            // list choosers, get no turn action.
            Action<int>? turn = row.Turn is { } change ? way => Menu.Host.Apply(change(Menu.Host.Settings, way)) : null;
            // Each row's hit strip is 768 wide and 48 high, e.g. row 2 at y 341 + 96 = 437. Ranged
            // rows get a middle at 592.
            Items.Add(new MenuItem(new Rectangle(128, (int)(Top + i * Step), 768, 48), row.Choose, turn) { Middle = row.Ranged ? 592f : null });
        }
        // Back comes after the rows, so its index is rows.Count.
        Items.Add(new MenuItem(BackPlate, Back));
        Selected = 0;
    }

    /// <summary>The on/off label the rows of these menus all use.</summary>
    string OnOff(bool on) => Menu.Text(on ? "#menu_opt_alt_01" : "#menu_opt_alt_02");

    /// <summary>A volume value between its arrows.</summary>
    static string Ranged(int value) => "<  " + value.ToString(CultureInfo.InvariantCulture).PadLeft(2) + "  >";

    /// <summary>A value stepped one way through <paramref name="count"/> entries, wrapping at either end.</summary>
    static int Stepped(int value, int way, int count) => ((value + way) % count + count) % count;

    /// <summary>Gameplay settings.</summary>
    public static SettingsPage Game(TomeMenu menu) => new(menu, "#menu_opt_12", page =>
        [
            new("#menu_opt_game_02", s => page.OnOff(s.DamageNumbers), (s, _) => s with { DamageNumbers = !s.DamageNumbers }),
            new("#menu_opt_game_03", s => page.Menu.Text(s.HealthBars switch { HealthBarOption.Enemies => "#menu_opt_alt_03", HealthBarOption.Off => "#menu_opt_alt_02", _ => "#menu_opt_alt_01" }), (s, way) => s with { HealthBars = (HealthBarOption)Stepped((int)s.HealthBars, way, 3) }),
            new("#menu_opt_game_04", s => page.OnOff(s.SpellWheel), (s, _) => s with { SpellWheel = !s.SpellWheel }),
            new("#menu_opt_game_05", s => LanguageName(s.Language), Choose: page.ChooseLanguage, ValueFont: "LanguageFont"),
        ]);

    /// <summary>Sound settings.</summary>
    public static SettingsPage Sound(TomeMenu menu) => new(menu, "#menu_opt_08", page =>
        [
            new("#menu_opt_sfx_01", s => Ranged(s.MusicVolume), (s, way) => s with { MusicVolume = Math.Clamp(s.MusicVolume + way, 0, 10) }) { Ranged = true },
            new("#menu_opt_sfx_02", s => Ranged(s.SoundVolume), (s, way) => { page.Menu.Cue("misc_thud01"); return s with { SoundVolume = Math.Clamp(s.SoundVolume + way, 0, 10) }; }) { Ranged = true },
        ]);

    /// <summary>Graphics settings.</summary>
    public static SettingsPage Graphics(TomeMenu menu) => new(menu, "#menu_opt_10", page =>
        [
            new("#menu_opt_gfx_01", s => page.OnOff(!s.Fullscreen), (s, _) => s with { Fullscreen = !s.Fullscreen }),
            new("#menu_opt_gfx_02", s => s.Width is { } w && s.Height is { } h ? $"{w}x{h}" : "-", Choose: page.ChooseResolution),
            new("#menu_vsync", s => page.OnOff(s.VSync), (s, _) => s with { VSync = !s.VSync }),
            new("#om_interface_size", s => s.InterfaceSize is { } size ? size.ToString(CultureInfo.InvariantCulture) + " %" : page.Menu.Text("#om_auto"), (s, way) => s with { InterfaceSize = NextSize(s.InterfaceSize, way) }),
        ]);

    /// <summary>
    /// The size after <paramref name="size"/>, around the interface size steps - Auto (which is
    /// what a settings file without a size carries) between the largest and the smallest step.
    /// </summary>
    public static int? NextSize(int? size, int way)
    {
        // Auto (null) is the first step, so it sits between the last size step and the first.
        int?[] steps = [null, .. GameSettings.InterfaceSizes.Select(s => (int?)s)];
        // A size that is not among the steps gives -1, which is then treated as Auto.
        int index = Array.IndexOf(steps, size);
        // The wrap also holds for negative steps, e.g. with four sizes (five steps), from Auto one
        // step back gives (0 - 1 + 5) % 5 = 4, the last size.
        return steps[(Math.Max(index, 0) + way % steps.Length + steps.Length) % steps.Length];
    }

    /// <summary>The name a language folder is shown by, in its own language.</summary>
    public static string LanguageName(string folder) => folder switch
    {
        "eng" => "English",
        "deu" => "Deutsch",
        "fra" => "Français",
        "hun" => "Magyar",
        "ita" => "Italiano",
        "pol" => "Polski",
        "rus" => "Русский",
        "spa" => "Español",
        _ => folder,
    };

    /// <summary>Asks which language to use.</summary>
    void ChooseLanguage()
    {
        IReadOnlyList<string> languages = Menu.Host.Languages;
        // If the current language is not in the host's list, the first entry is offered as
        // selected.
        int current = languages.ToList().IndexOf(Menu.Host.Settings.Language);
        Menu.Ask(string.Empty, languages.Select(LanguageName).ToList(), Math.Max(0, current), chosen =>
        {
            // A null answer means the list was left without a choice, and the settings stay
            // unchanged.
            if (chosen is { } picked)
            {
                // The settings are read again when the answer arrives, not taken from when the
                // list opened.
                Menu.Host.Apply(Menu.Host.Settings with { Language = languages[picked] });
            }
        }, font: "LanguageFont");
    }

    /// <summary>Asks which screen size to use, out of the sizes the host offers.</summary>
    void ChooseResolution()
    {
        IReadOnlyList<Point> sizes = Menu.Host.Resolutions;
        GameSettings settings = Menu.Host.Settings;
        // Settings without a size, or with one the host does not list, give -1, so the first size
        // is offered as selected.
        int current = sizes.ToList().FindIndex(p => p.X == settings.Width && p.Y == settings.Height);
        Menu.Ask(string.Empty, sizes.Select(p => $"{p.X}x{p.Y}").ToList(), Math.Max(0, current), chosen =>
        {
            if (chosen is { } picked)
            {
                Menu.Host.Apply(Menu.Host.Settings with { Width = sizes[picked].X, Height = sizes[picked].Y });
            }
        }, BoxFont);
    }

    public override void Draw(MenuPicture picture)
    {
        Title(picture, title);
        GameSettings settings = Menu.Host.Settings;
        for (int i = 0; i < rows.Count; i++)
        {
            float y = Top + i * Step;
            Text(picture, ItemFont, Menu.Text(rows[i].Label), new Vector2(LabelX, y), ColourOf(i), TextAlignment.Right);
            // The value uses its row's own font, so language names can be shown in a font that
            // carries their letters.
            Text(picture, rows[i].ValueFont, rows[i].Value(settings), new Vector2(ValueX, y), ColourOf(i), TextAlignment.Left);
        }
        BackArt(picture, rows.Count);
    }
}

/// <summary>
/// Where this game's own text - the few lines the original strings have none for - lives, one
/// dictionary per language folder: English, Russian, German, French, Spanish, Italian, Polish,
/// Hungarian. The English line stands in where a translation is not given, so a missing entry is
/// never a blank.
/// </summary>
public static class OwnStrings
{
    /// <summary>The label of the interface size row.</summary>
    public const string InterfaceSize = "#om_interface_size";

    /// <summary>The value shown when the interface size is left to the game.</summary>
    public const string Auto = "#om_auto";

    /// <summary>
    /// Folder names match regardless of case, so "ENG" finds the English lines.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = new() { [InterfaceSize] = "Interface Size", [Auto] = "Auto" },
        ["rus"] = new() { [InterfaceSize] = "Размер интерфейса", [Auto] = "Авто" },
        ["deu"] = new() { [InterfaceSize] = "Oberflächengröße", [Auto] = "Auto" },
        ["fra"] = new() { [InterfaceSize] = "Taille de l'interface", [Auto] = "Auto" },
        ["spa"] = new() { [InterfaceSize] = "Tamaño de la interfaz", [Auto] = "Auto" },
        ["ita"] = new() { [InterfaceSize] = "Dimensione interfaccia", [Auto] = "Auto" },
        ["pol"] = new() { [InterfaceSize] = "Rozmiar interfejsu", [Auto] = "Auto" },
        ["hun"] = new() { [InterfaceSize] = "Felület mérete", [Auto] = "Auto" },
    };

    /// <summary>Each of the game's own strings for a language - the English line where it is not yet given - as localization entries.</summary>
    public static IEnumerable<Localization.LocEntry> For(string language)
    {
        ArgumentNullException.ThrowIfNull(language);
        // An unknown language gets an empty table, so every line falls back to English.
        Dictionary<string, string> own = Languages.GetValueOrDefault(language) ?? [];
        // The English table decides which keys are returned; a key that only another language has
        // is never returned.
        return Languages["eng"].Select(e => new Localization.LocEntry(e.Key, own.GetValueOrDefault(e.Key) ?? e.Value));
    }
}
