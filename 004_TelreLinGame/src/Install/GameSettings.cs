using System.Text.Json;
using TelreLin.Engine;
using TelreLin.Engine.Hud;

namespace TelreLin.Game.Install;

/// <summary>
/// The player's choices: which folder of Magicka to play, the window size, whether it is full
/// screen and vsync on.
/// </summary>
/// <remarks>
/// All of it is optional: a missing file is the default settings, a corrupted one too, and either
/// way the next save writes a whole one.
/// </remarks>
public sealed record GameSettings
{
    /// <summary>The highest volume.</summary>
    public const int MaxVolume = 10;

    /// <summary>The volume the music and the effects start at.</summary>
    public const int DefaultVolume = 7;

    /// <summary>The folder Magicka is played from; <c>null</c> when none was chosen or found.</summary>
    public string MagickaFolder { get; init; }

    /// <summary>The music volume, 0 to <see cref="MaxVolume"/>.</summary>
    public int MusicVolume { get; init; } = DefaultVolume;

    /// <summary>The effects' volume, 0 to <see cref="MaxVolume"/>.</summary>
    public int SoundVolume { get; init; } = DefaultVolume;

    /// <summary>The text's language: the three letters of Magicka's language files (<c>eng</c>,
    /// <c>ger</c>, ...).</summary>
    public string Language { get; init; } = "eng";

    /// <summary>The width of the game's window; <c>null</c> is the desktop's.</summary>
    public int? Width { get; init; }

    /// <summary>The height of the game's window; <c>null</c> is the desktop's.</summary>
    public int? Height { get; init; }

    /// <summary>Whether the window fills the screen.</summary>
    public bool Fullscreen { get; init; }

    /// <summary>Whether presenting waits for the screen's refresh.</summary>
    public bool VSync { get; init; } = true;

    /// <summary>Which health bars the game draws.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<HealthBarOption>))]
    public HealthBarOption HealthBars { get; init; } = HealthBarOption.Default;

    /// <summary>Whether every hit shows its damage as a number.</summary>
    public bool DamageNumbers { get; init; } = true;

    /// <summary>Whether the spell wheel is used.</summary>
    public bool SpellWheel { get; init; } = true;

    /// <summary>The size of the interface in percent, one of <see cref="InterfaceSizes"/>; <c>null</c>
    /// follows the screen's height.</summary>
    public int? InterfaceSize { get; init; }

    /// <summary>The scale the interface is drawn at on a screen of this height: the chosen size, or
    /// else the screen's height over 1080 in quarter steps and at least 1; never more than the
    /// screen's height over 480 (or 1, if that is less).</summary>
    public float InterfaceScale(int screenHeight)
    {
        // Without a chosen size, a 1440-high screen gives 1440 / 1080 * 4 = 5.33, floored to 5, so
        // 1.25. A 720-high one gives 0.67, raised to 1. A chosen 150 gives 1.5.
        float scale = InterfaceSize is int size ? size / 100f : Math.Max(1f, MathF.Floor(screenHeight / 1080f * 4f) / 4f);

        // The cap is the height over 480. A 720-high screen caps at 1.5, so a chosen 200 draws at
        // 1.5. At 480 or less the cap is 1, which also caps 75 at 1 and leaves it alone.
        return Math.Min(scale, Math.Max(1f, screenHeight / 480f));
    }

    /// <summary>The interface sizes the menu offers, in percent.</summary>
    public static readonly int[] InterfaceSizes = [75, 100, 125, 150, 175, 200, 250, 300];

    /// <summary>Where the settings are kept: <c>settings.json</c> in the game's data folder.</summary>
    public static string DefaultPath => DataFolder.Of("settings.json");

    /// <summary>The settings in the file, or the defaults if there is no file or it doesn't read.</summary>
    public static GameSettings Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        try
        {
            // A file that reads as JSON null becomes the defaults. Properties missing from the
            // file keep their initial values. Whatever is read is clamped, so a hand-edited file
            // can't hand the game values the menu never offers.
            return File.Exists(path) ? (JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(path), Json) ?? new()).Clamped() : new();
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only read and parse failures become the defaults. Any other exception still reaches
            // the caller.
            return new();
        }
    }

    /// <summary>Writes the settings to <paramref name="path"/>, on a file of their own first so an
    /// interrupted save doesn't leave a half-written one behind.</summary>
    public void Save(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        // The path is made full first, so a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // The part file sits beside the target, so the move stays in one folder. A failed write
        // leaves the old settings as they were, and a leftover part file is overwritten by the
        // next save.
        string temp = path + ".part";

        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        // The overwrite is needed: the settings file usually exists already.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The settings brought into the ranges the menu shows, so the game uses and displays
    /// the same values.</summary>
    public GameSettings Clamped() => this with
    {
        MusicVolume = Math.Clamp(MusicVolume, 0, MaxVolume),
        SoundVolume = Math.Clamp(SoundVolume, 0, MaxVolume),

        // A name with a dot, a slash or a character no file name may hold could name a file
        // outside the language files.
        Language = string.IsNullOrWhiteSpace(Language) || Language.IndexOfAny(['.', '/', '\\', .. Path.GetInvalidFileNameChars()]) >= 0 ? "eng" : Language,

        // A window size no monitor has is not one.
        Width = Width is > 0 and <= 16384 ? Width : null,
        Height = Height is > 0 and <= 16384 ? Height : null,

        // An option this build doesn't know falls back to the default.
        HealthBars = Enum.IsDefined(HealthBars) ? HealthBars : HealthBarOption.Default,

        // Only the sizes the menu offers.
        InterfaceSize = InterfaceSize is int size && InterfaceSizes.Contains(size) ? size : null,
    };

    /// <summary>The settings, their clamping and their file all of one form.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
