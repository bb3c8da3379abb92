/*
 * Turns the launcher's command line into an immutable options record. Parse walks the arguments
 * once, taking a value for the flags that need one. It falls back to an environment lookup for the
 * content path and resolves that path through ContentFolder. It then rejects flag combinations
 * that conflict or lack content by throwing ArgumentException or DirectoryNotFoundException.
 */
namespace TelreLin.Game;

public sealed record GameOptions(
    string ContentDirectory,
    bool CheckEffects,
    string? Scene = null,
    string? Screenshot = null,
    bool GameCamera = false,
    string? Level = null,
    bool Viewer = false,
    bool Placeholder = false)
{
    public const string ContentVariable = "MAGICKA_DIR";

    private const string Usage =
        "usage: TelreLin [--content <Magicka folder>] [--check-effects] [--scene <name>] " +
        "[--screenshot <file.png>] [--game-camera] [--level <name>] [--viewer] [--placeholder]";

    /// <summary>Asks for the scene viewer: <c>--viewer</c>, a scene or the game camera.</summary>
    public bool WantsViewer => Viewer || Scene is not null || GameCamera;

    /// <summary>Reads the command line, in any order; <paramref name="environment"/> supplies
    /// <see cref="ContentVariable"/> when <c>--content</c> is absent.</summary>
    public static GameOptions Parse(IReadOnlyList<string> args, Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(environment);

        string? content = null, scene = null, screenshot = null, level = null;
        var checkEffects = false;
        var gameCamera = false;
        var viewer = false;
        var placeholder = false;

        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                // A following token that starts with "--" is not taken as the folder, so
                // "--content --viewer" skips this case and reaches the unguarded --content case,
                // which throws.
                case "--content" when i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal):
                    // The pre-increment consumes the value, so the loop never reads it as a flag.
                    content = args[++i];
                    break;
                case "--scene" when HasValue(args, i):
                    scene = args[++i];
                    break;
                case "--screenshot" when HasValue(args, i):
                    // Made absolute now, against the current working directory at parse time.
                    screenshot = Path.GetFullPath(args[++i]);
                    break;
                case "--level" when HasValue(args, i):
                    level = args[++i];
                    break;
                case "--check-effects":
                    checkEffects = true;
                    break;
                case "--game-camera":
                    gameCamera = true;
                    break;
                case "--viewer":
                    viewer = true;
                    break;
                case "--placeholder":
                    placeholder = true;
                    break;
                // These unguarded cases are reached only when the guarded ones above failed for
                // lack of a value, so they must stay after them.
                case "--content":
                    throw new ArgumentException($"--content needs a folder; {Usage}");
                case "--scene":
                case "--level":
                case "--screenshot":
                    throw new ArgumentException($"{args[i]} needs a value; {Usage}");
                default:
                    throw new ArgumentException($"unknown argument \"{args[i]}\"; {Usage}");
            }
        }

        // An explicit --content of only whitespace also falls back to the environment, and a
        // whitespace-only environment value counts as absent.
        if (string.IsNullOrWhiteSpace(content))
        {
            content = environment(ContentVariable);
            content = string.IsNullOrWhiteSpace(content) ? null : content;
        }

        // Resolving happens whenever a path was found, so a missing directory throws here even
        // when no flag needs content.
        var folder = content is null ? null : ContentFolder(content);
        if (checkEffects && folder is null)
        {
            throw new DirectoryNotFoundException(
                "--check-effects needs the game's content: pass --content or set " + ContentVariable);
        }

        if (level is not null && (checkEffects || folder is null))
        {
            throw new ArgumentException(
                $"--level needs the game's content (pass --content or set " +
                $"{ContentVariable}) and is not for --check-effects; {Usage}");
        }

        if (screenshot is not null && checkEffects)
        {
            throw new ArgumentException(
                $"--screenshot is for the viewer, not with --check-effects; {Usage}");
        }

        // A screenshot with no content passes unless one of the same three conditions WantsViewer
        // checks is set.
        if (screenshot is not null && folder is null && (viewer || scene is not null || gameCamera))
        {
            throw new DirectoryNotFoundException(
                "the viewer's --screenshot needs the game's content: pass --content or set " +
                ContentVariable);
        }

        if (viewer && (folder is null || level is not null))
        {
            throw new ArgumentException(
                $"--viewer needs the game's content (pass --content or set {ContentVariable}) and is not " +
                $"for --level; {Usage}");
        }

        // Folder is null when no content path was found and no flag demanded one, and the record
        // then carries that null.
        return new GameOptions(folder!, checkEffects, scene, screenshot, gameCamera, level, viewer, placeholder);
    }

    /// <summary>
    /// True only when a next token exists and does not begin with "--", so "--scene" as the last
    /// argument has no value.
    /// </summary>
    private static bool HasValue(IReadOnlyList<string> args, int i) =>
        i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal);

    /// <summary>The content folder: the <c>Content</c> subfolder of the given path when it
    /// exists, else the path itself.</summary>
    private static string ContentFolder(string path)
    {
        string full;
        try
        {
            // GetFullPath resolves a relative path against the current working directory before
            // the Content subfolder is looked for.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            // Path-format failures are rethrown as ArgumentException, with the original exception
            // kept as the inner one.
            throw new ArgumentException($"invalid content folder \"{path}\": {ex.Message}", ex);
        }

        // For a path resolving to Magicka, Magicka/Content is returned if that directory exists.
        // Otherwise Magicka itself is returned, provided it exists.
        var content = Path.Combine(full, "Content");
        if (Directory.Exists(content))
        {
            return content;
        }

        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException($"no Magicka content at {full}");
        }

        return full;
    }
}
