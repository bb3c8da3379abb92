using System.Diagnostics;
using Microsoft.Win32;

namespace TelreLin.Game.Install;

/// <summary>
/// The copy of Magicka the game plays from: its installation folder and version, wherever it was
/// found.
/// </summary>
/// <param name="Folder">The folder Magicka is installed in — the one with Magicka.exe and the Content folder.</param>
/// <param name="Version">Magicka.exe's file version (<c>null</c> when it couldn't be read).</param>
public sealed record MagickaInstall(string Folder, string Version)
{
    /// <summary>Magicka's Steam application id.</summary>
    public const int SteamAppId = 42910;

    /// <summary>The version of Magicka this game is made for.</summary>
    public const string KnownVersion = "1.10.4.2";

    /// <summary>The Content folder, only ever read.</summary>
    public string Content => Path.Combine(Folder, "Content");

    /// <summary>Whether this is the version the game is made for.</summary>
    public bool IsKnownVersion => Version == KnownVersion;

    /// <summary>A folder's Magicka, if there is one — given as the Magicka folder itself or as its
    /// Content folder.</summary>
    public static MagickaInstall At(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        string path;

        try
        {
            // Spaces and surrounding quotes are trimmed, as a pasted path may have them. A
            // relative path resolves against the current folder.
            path = Path.GetFullPath(folder.Trim().Trim('"'));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // Given the Content folder itself: the game's folder is its parent.
        if (Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).Equals("Content", StringComparison.OrdinalIgnoreCase))
        {
            // The trailing separator is trimmed, so a folder's Content with a slash still names
            // its parent. A root has no parent, so the path stays.
            path = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? path;
        }

        string content = Path.Combine(path, "Content");

        // Magicka's Content folder holds both Levels and Audio.
        if (!Directory.Exists(Path.Combine(content, "Levels")) || !Directory.Exists(Path.Combine(content, "Audio")))
        {
            return null;
        }

        string executable = Path.Combine(path, "Magicka.exe");

        // A folder without Magicka.exe is still accepted, with a null version, so IsKnownVersion
        // is false.
        return new(path, File.Exists(executable) ? VersionOf(executable) : null);
    }

    /// <summary>An executable's file version.</summary>
    private static string VersionOf(string exe)
    {
        string version = FileVersionInfo.GetVersionInfo(exe).FileVersion;

        if (version is { Length: > 0 })
        {
            return version;
        }

        // Some builds keep the number in the assembly's own version instead.
        try
        {
            // The fallback may also find no version and answer null.
            return System.Reflection.AssemblyName.GetAssemblyName(exe).Version?.ToString();
        }
        catch (Exception error) when (error is BadImageFormatException or IOException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>One of the given folders that holds a Magicka, else one in Steam's libraries
    /// (<see cref="SteamLibraries"/>).</summary>
    public static MagickaInstall Find(IEnumerable<string> given, IEnumerable<string> steamRoots)
    {
        ArgumentNullException.ThrowIfNull(given);
        ArgumentNullException.ThrowIfNull(steamRoots);

        // Given folders win over Steam. The ?? is lazy, so Steam's libraries are never read when a
        // given folder holds Magicka.
        return
            given.Select(At).FirstOrDefault(install => install is not null) ??
            steamRoots.SelectMany(SteamLibraries).Select(library => At(Path.Combine(library, "steamapps", "common", "Magicka"))).FirstOrDefault(install => install is not null);
    }

    /// <summary>A Steam root's library folders: the root itself and every path listed in
    /// <c>steamapps/libraryfolders.vdf</c>.</summary>
    public static IEnumerable<string> SteamLibraries(string root)
    {
        List<string> libraries = [root];
        string manifest = Path.Combine(root, "steamapps", "libraryfolders.vdf");

        if (File.Exists(manifest))
        {
            // An unreadable manifest adds no libraries.
            try
            {
                // The VDF reader unescapes backslashes, so Windows paths arrive with single
                // separators.
                libraries.AddRange(Vdf.Values(File.ReadAllText(manifest), "path"));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }

        // This is case-insensitive, so a root the manifest lists again is searched once. Paths
        // differing only in separator style are not merged.
        return libraries.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The places Steam is likely to be, per operating system.</summary>
    public static IEnumerable<string> SteamRoots()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (OperatingSystem.IsWindows())
        {
            // The Steam the registry names first, then the default install folder.
            string registered = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;

            if (registered is not null)
            {
                // Steam keeps forward slashes in this value. A missing key or value leaves only
                // the default folder.
                yield return registered.Replace('/', Path.DirectorySeparatorChar);
            }

            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return Path.Combine(home, "Library", "Application Support", "Steam");
        }
        else
        {
            // The usual Linux places: the .steam link, the XDG data folder, and the Flatpak's own
            // home.
            yield return Path.Combine(home, ".steam", "steam");
            yield return Path.Combine(home, ".local", "share", "Steam");
            yield return Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam");
        }
    }
}
