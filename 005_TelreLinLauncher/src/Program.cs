using Microsoft.Xna.Framework;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Xnb;
using TelreLin.Engine;
using TelreLin.Engine.Audio;
using TelreLin.Game;
using TelreLin.Game.Install;
using TelreLin.Game.Play;
using TelreLin.Game.Shell;
using TelreLin.Game.Viewer;
using SDL3;

namespace TelreLin.Launcher;

internal static class Program
{
    /// <returns>The process status: <c>0</c> after a quit, <c>2</c> if no Magicka install could be found.</returns>
    [STAThread]
    private static int Main(string[] args)
    {
        // Logging starts first so that option errors and the driver choice are in the file too.
        // Disposing on return restores the console streams.
        using var log = LogFile.Start(args);

        // The hint is set before any of the games below is created, whichever branch runs.
        string? driver = GraphicsDriver.Default(Environment.GetEnvironmentVariable("FNA3D_FORCE_DRIVER"),
                                                GraphicsDriver.HasOwnFna3d());
        if (driver is not null)
        {
            SDL.SDL_SetHint("FNA3D_FORCE_DRIVER", driver);
        }

        GameOptions options;
        try
        {
            options = GameOptions.Parse(args, Environment.GetEnvironmentVariable);
        }
        catch (Exception e) when (e is ArgumentException or DirectoryNotFoundException)
        {
            Console.Error.WriteLine($"TelreLin: {e.Message}");
            // Bad arguments end with 2 as well.
            return 2;
        }

        // A named level takes precedence over the viewer and over the two check modes.
        if (options is { ContentDirectory: { } content, Level: { } levelName })
        {
            return RunLevel(content, levelName, options.Screenshot);
        }

        // These modes run even when a content folder was given.
        if (options.CheckEffects || options.Placeholder)
        {
            using var game = new TelreLinGame(options);
            game.Run();
            return game.ExitCode;
        }

        // --content with the viewer asked for means a folder of XNBs to view
        if (options is { ContentDirectory: { } viewed } && options.WantsViewer)
        {
            return RunViewer(viewed, options);
        }

        return RunGame(options);
    }

    /// <summary>
    /// The viewer: the build's own tool for browsing a folder of XNBs.
    /// </summary>
    private static int RunViewer(string content, GameOptions options)
    {
        (SceneCatalog scenes, ContentLoader loader) = ViewerGame.Open(content);
        // A missing scene is reported before any window opens. Find is negative when the name is
        // absent.
        if (options.Scene is { } scene && scenes.Find(scene) < 0)
        {
            Console.Error.WriteLine($"TelreLin: no scene named \"{scene}\"");
            return 2;
        }

        using var game = new ViewerGame(scenes, loader, options.Scene, options.Screenshot, options.GameCamera);
        game.Run();
        return game.ExitCode;
    }

    /// <summary>
    /// The game: the Start screen over the Magicka found on the machine. Which Magicka that is
    /// is settled by <see cref="MagickaInstall"/>'s rules.
    /// </summary>
    private static int RunGame(GameOptions options)
    {
        GameSettings settings = GameSettings.Load(GameSettings.DefaultPath);
        // The candidates are given in this order: the --content folder, then the remembered one,
        // then Steam's roots. Which one wins is decided inside Find.
        MagickaInstall? install = MagickaInstall.Find(new[] { options.ContentDirectory, settings.MagickaFolder },
                                                      MagickaInstall.SteamRoots());

        // a game that cannot be found is asked for, unless a screenshot is being taken; then the
        // error message is the whole answer
        if (install is null && options.Screenshot is null)
        {
            Console.WriteLine("TelreLin: Magicka is not in Steam's libraries; asking for its folder");
            using SdlQuestions questions = new();
            install = InstallChooser.Ask(questions, settings.MagickaFolder);
        }

        if (install is null)
        {
            Console.Error.WriteLine("TelreLin: no Magicka (pass --content <Magicka folder> or set MAGICKA_DIR)");
            return 2;
        }

        // An unknown or unexpected version only warns, and the game still starts.
        if (install.IsKnownVersion)
        {
            Console.WriteLine($"TelreLin: Magicka {install.Version} at {install.Folder}");
        }
        else
        {
            Console.Error.WriteLine($"TelreLin: Magicka {install.Version ?? "(unknown version)"} at {install.Folder}; " +
                                    "TelreLin is made for 1.10.4.2");
        }

        // remember the Magicka found, so the next start begins where this one did; a screenshot
        // changes nothing on the machine
        if (!string.Equals(settings.MagickaFolder, install.Folder, StringComparison.OrdinalIgnoreCase)
         && options.Screenshot is null)
        {
            settings = settings with { MagickaFolder = install.Folder };
            // A failed save is not fatal; the game starts with the folder it found.
            try { settings.Save(GameSettings.DefaultPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"TelreLin: the settings were not saved ({e.Message})");
            }
        }

        using ShellContent content = ShellContent.Open(install.Content, settings, null, null, options.Screenshot is null);
        using GameShell shell = new(content, options.Screenshot);
        shell.Run();
        return shell.ExitCode;
    }

    /// <summary>
    /// Starts a level by its name in a Content folder, with English sound when the audio can be
    /// opened. A screenshot is taken in silence.
    /// </summary>
    private static int RunLevel(string content, string name, string? screenshot)
    {
        ContentFileSystem files = new(content);
        string? path = PlayGame.FindLevel(files, name);
        if (path is null)
        {
            Console.Error.WriteLine($"TelreLin: no level named \"{name}\"");
            return 2;
        }

        ContentLoader loader = new(files, XnbReaderRegistry.Magicka);
        // The whole level file is read into memory before it is parsed.
        LevelDefinition level = LevelReader.Read(new MemoryStream(files.ReadAllBytes(path)), path);
        LevelPlay play = LevelPlay.Open(level, files, loader, "eng");
        using var audio = screenshot is null ? GameFiles.OpenAudio(files, "eng") : null;
        // Sound is attached only when both the audio and its names load. Otherwise the audio is
        // released right away.
        if (audio is { } xact && GameFiles.SoundNames(loader) is { } names)
        {
            play.Hear(new SoundSystem(xact, names), true);
        }
        else
        {
            audio?.Dispose();
        }

        if (GameFiles.Controls() is { } bindings)
        {
            play.Bind(bindings);
        }

        using var game = new PlayGame(loader, play, Path.GetFileNameWithoutExtension(path), screenshot);
        game.Run();
        return game.ExitCode;
    }
}
