using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Localization;
using TelreLin.Content.Xnb;
using TelreLin.Engine.Audio;
using TelreLin.Engine.Input;
using TelreLin.Game.Install;
using TelreLin.Game.Menu;

namespace TelreLin.Game.Shell;

/// <summary>The game's content the shell shares between its play states.</summary>
public sealed class ShellContent : IDisposable
{
    /// <summary>
    /// Sounds and Controls are left unset here; Open fills them in after construction.
    /// </summary>
    private ShellContent(ContentFileSystem files, GameSettings settings, string settingsPath,
                         CampaignSaves saves)
    {
        Files = files;
        // Every read goes through the Magicka XNB readers registered for this content.
        Loader = new ContentLoader(files, XnbReaderRegistry.Magicka);
        Settings = settings;
        SettingsPath = settingsPath;
        Saves = saves;
        Languages = LanguagePack.Available(files);
        Cutscenes = ReadCutscenes(files);
    }

    /// <summary>The game's own cutscenes (Levels/Cutscenes.xml), read once: empty when the
    /// content has none or they cannot be read.</summary>
    private static IReadOnlyDictionary<int, MapCutscene> ReadCutscenes(ContentFileSystem files)
    {
        // A missing file is not an error; a file that cannot be read or parsed is logged and
        // treated as empty. Any other exception still propagates.
        try
        {
            return !files.Exists("Levels/Cutscenes.xml")
                ? new Dictionary<int, MapCutscene>()
                : MapCutsceneReader.Read(new MemoryStream(files.ReadAllBytes("Levels/Cutscenes.xml")));
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            Console.Error.WriteLine($"TelreLin: no map cutscenes ({error.Message})");
            return new Dictionary<int, MapCutscene>();
        }
    }

    public ContentFileSystem Files { get; }
    public ContentLoader Loader { get; }
    public SoundSystem Sounds { get; private set; }
    public ControlBindings Controls { get; private set; }
    public GameSettings Settings { get; }
    public string SettingsPath { get; }
    public CampaignSaves Saves { get; }
    public IReadOnlyList<string> Languages { get; }

    /// <summary>The game's own map cutscenes (Levels/Cutscenes.xml), read at open time.</summary>
    public IReadOnlyDictionary<int, MapCutscene> Cutscenes { get; }

    /// <summary>Opens the content folder, the saves, the controls and, unless <paramref name="sound"/>
    /// is false, the sound; the settings are saved under <paramref name="settingsPath"/>
    /// (<see cref="GameSettings.DefaultPath"/> by default).</summary>
    public static ShellContent Open(string content, GameSettings settings, string settingsPath = null, string savesPath = null, bool sound = true)
    {
        ArgumentNullException.ThrowIfNull(content); ArgumentNullException.ThrowIfNull(settings);
        // Saves are loaded before the controls and the sound, so a save that fails to load stops
        // the opening before any audio is opened.
        var shell = new ShellContent(new ContentFileSystem(content), settings,
            settingsPath ?? GameSettings.DefaultPath, CampaignSaves.Load(savesPath ?? CampaignSaves.DefaultPath));
        shell.Controls = GameFiles.Controls();
        // Matched case-insensitively; a language the content lacks falls back to English for
        // audio, while settings.Language itself is left unchanged.
        string language = shell.Languages.Contains(settings.Language, StringComparer.OrdinalIgnoreCase) ? settings.Language : "eng";
        if (sound)
        {
            XactAudio audio = GameFiles.OpenAudio(shell.Files, language);
            if (audio != null)
            {
                SoundNames names = GameFiles.SoundNames(shell.Loader);
                if (names != null)
                {
                    shell.Sounds = new SoundSystem(audio, names);
                    shell.Sounds.SetVolumes(settings.MusicVolume, settings.SoundVolume);
                }
                else audio.Dispose();
            }
        }
        return shell;
    }

    /// <summary>
    /// Sounds is null when sound was off or could not be opened.
    /// </summary>
    public void Dispose() => Sounds?.Dispose();
}

/// <summary>
/// Where the game's controls are read from and how its audio and sound names are opened;
/// what is missing or cannot be read is logged and left out.
/// </summary>
public static class GameFiles
{
    /// <summary>The controls file in the TelreLin folder: null, the default bindings, when there is
    /// none or it cannot be read.</summary>
    public static ControlBindings Controls()
    {
        string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "TelreLin", "controls.json");
        // A missing file means the default bindings and is not logged.
        if (!File.Exists(path))
            return null;
        try { return ControlBindings.Load(File.ReadAllText(path)); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"TelreLin: {path}: {error.Message}; the default controls are used");
            return null;
        }
    }

    /// <summary>The content's audio in the language, or null, with the reason logged, when it cannot be opened.</summary>
    public static XactAudio OpenAudio(ContentFileSystem files, string language = "eng")
    {
        ArgumentNullException.ThrowIfNull(files);
        var transcoded = new TranscodedBanks(TranscodedBanks.DefaultDirectory, WmaDecoders.Find);
        XactAudio audio = XactAudio.Open(files, language, out string reason, transcoded);
        // A null result is logged with the reason XactAudio gave; the caller then goes on without
        // sound.
        if (audio == null)
            Console.Error.WriteLine($"TelreLin: no sound ({reason})");
        return audio;
    }

    /// <summary>The names a game's sound list assigns its cues (Audio/SoundList), or null when it cannot be read.</summary>
    public static SoundNames SoundNames(ContentLoader loader)
    {
        ArgumentNullException.ThrowIfNull(loader);
        // Fully qualified because this method has the same name as the type.
        try { return TelreLin.Engine.Audio.SoundNames.Load(loader); }
        catch (Exception error) when (error is InvalidDataException or IOException or NotSupportedException or FormatException)
        {
            Console.Error.WriteLine($"TelreLin: no sound (Audio/SoundList: {error.Message})");
            return null;
        }
    }
}
