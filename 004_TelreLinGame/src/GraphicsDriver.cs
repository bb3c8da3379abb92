using System.Security.Cryptography;

namespace TelreLin.Game;

/// <summary>
/// The graphics driver the game asks FNA to use, and the check that the FNA3D.dll next to
/// the game is the project's own build.
/// </summary>
public static class GraphicsDriver
{
    /// <summary>The environment variable that names the FNA3D driver to be loaded.</summary>
    public const string Variable = "FNA3D_FORCE_DRIVER";

    /// <summary>The driver asked for when neither the caller nor the build chooses one.</summary>
    public const string Preferred = "OpenGL";

    /// <summary>The record next to FNA3D.dll that marks the project's own build and holds
    /// the SHA-256 of that binary.</summary>
    public const string OwnFna3dRecord = "FNA3D.TelreLin.txt";

    /// <summary>
    /// The trailing space is part of the prefix, so the hash begins right after it.
    /// </summary>
    private const string HashLine = "FNA3D.dll sha256 ";

    /// <summary>The driver to ask FNA for: none when the caller selected one or the build
    /// is the project's own, else OpenGL.</summary>
    public static string? Default(string? requested, bool ownFna3d) =>
        string.IsNullOrWhiteSpace(requested) && !ownFna3d ? Preferred : null;

    /// <summary>Whether FNA3D at <paramref name="directory"/> is the project's own
    /// build: the record and FNA3D.dll are both present, and the SHA-256 the record holds
    /// matches the binary. Without the record, or when either file cannot be read, the
    /// answer is false.</summary>
    public static bool HasOwnFna3d(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var record = Path.Combine(directory, OwnFna3dRecord);
        var library = Path.Combine(directory, "FNA3D.dll");
        try
        {
            // Missing files answer false without opening either one.
            if (!File.Exists(record) || !File.Exists(library))
            {
                return false;
            }

            // Only the first line with the prefix counts, and the rest of it is trimmed. A record
            // without such a line gives null, and so false.
            var hash = File.ReadLines(record)
                .FirstOrDefault(l => l.StartsWith(HashLine, StringComparison.Ordinal))
                ?[HashLine.Length..].Trim();
            // The comparison ignores case, so a record in upper-case hex still matches the
            // lower-case computed value.
            return hash is not null &&
                string.Equals(
                    hash,
                    Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(library))),
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not readable is not a proven build - the check fails closed.
            return false;
        }
    }

    /// <summary>Checks the running game's own folder.</summary>
    public static bool HasOwnFna3d() => HasOwnFna3d(AppContext.BaseDirectory);
}
