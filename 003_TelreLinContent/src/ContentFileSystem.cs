namespace TelreLin.Content;

/// <summary>
/// A Magicka content folder, read by relative paths: forward or back slashes, names in any
/// letter case (the game was made for Windows, whose file names ignore case, and its files name
/// each other that way), and never outside the folder.
/// </summary>
public sealed class ContentFileSystem
{
    /// <summary>Opens the content folder at <paramref name="root"/>.</summary>
    /// <exception cref="DirectoryNotFoundException">There is no such folder.</exception>
    public ContentFileSystem(string root)
    {
        ArgumentNullException.ThrowIfNull(root);
        Root = Path.GetFullPath(root);
        if (!Directory.Exists(Root))
            throw new DirectoryNotFoundException($"no content folder at {Root}");
    }

    /// <summary>The content folder's full path.</summary>
    public string Root { get; }

    /// <summary>
    /// The canonical form of a content path: forward slashes, no empty or "." segments, ".."
    /// applied; null when the path is empty, rooted, or climbs out of the content folder.
    /// "Levels\Act1\..\Scenes/./Bridge.xml" gives "Levels/Scenes/Bridge.xml".
    /// </summary>
    public static string? Normalize(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A drive or a leading slash names a place outside any content folder.
        if ((path.Length > 1 && path[1] == ':') || path.StartsWith('/') || path.StartsWith('\\'))
            return null;
        var segments = new List<string>();
        foreach (string segment in path.Split('/', '\\'))
        {
            switch (segment)
            {
                case "" or ".":
                    break;
                case "..":
                    if (segments.Count == 0)
                        return null;
                    segments.RemoveAt(segments.Count - 1);
                    break;
                default:
                    segments.Add(segment);
                    break;
            }
        }
        return segments.Count == 0 ? null : string.Join('/', segments);
    }

    /// <summary>
    /// <paramref name="relative"/> resolved against the folder that holds <paramref name="path"/>,
    /// the way a file names another beside it, normalized; null when the result leaves the content
    /// folder. Combine("Levels/Act1/Bridge.xml", "../Models/Bridge") gives "Levels/Models/Bridge".
    /// </summary>
    public static string? Combine(string path, string relative)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(relative);
        if (relative.Length > 1 && relative[1] == ':')
            return null;
        int slash = path.LastIndexOfAny(['/', '\\']);
        return Normalize(slash < 0 ? relative : path[..slash] + "/" + relative);
    }

    /// <summary>Whether the content holds a file at <paramref name="path"/>.</summary>
    public bool Exists(string path) => Locate(path, directory: false) is not null;

    /// <summary>The whole file at <paramref name="path"/>.</summary>
    /// <exception cref="FileNotFoundException">The content holds no such file.</exception>
    public byte[] ReadAllBytes(string path) =>
        File.ReadAllBytes(Locate(path, directory: false)
            ?? throw new FileNotFoundException($"no content file {path}", path));

    /// <summary>
    /// The files in the folder <paramref name="directory"/> (and its subfolders when
    /// <paramref name="recursive"/>), as content paths that begin with the folder as given and
    /// use forward slashes: ListFiles("Levels", true) gives "Levels/Act1/Bridge.xml". A folder
    /// the content does not hold lists nothing. The order is ordinal, so it is the same on
    /// every machine.
    /// </summary>
    public IEnumerable<string> ListFiles(string directory, bool recursive)
    {
        ArgumentNullException.ThrowIfNull(directory);
        string? full = Locate(directory, directory: true);
        if (full is null)
            return [];
        string prefix = directory.Replace('\\', '/').TrimEnd('/');
        return Directory.EnumerateFiles(full, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Select(file => (prefix.Length == 0 ? "" : prefix + "/") + Path.GetRelativePath(full, file).Replace('\\', '/'))
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The full path of the file or folder <paramref name="path"/> names, each segment matched
    /// exactly first and then in any letter case; null when there is none or the path leaves the
    /// content.
    /// </summary>
    private string? Locate(string path, bool directory)
    {
        ArgumentNullException.ThrowIfNull(path);
        string? normalized = Normalize(path);
        if (normalized is null)
            return directory && path.Trim('/', '\\') is "" or "." ? Root : null;
        string exact = Path.Combine(Root, normalized);
        if (directory ? Directory.Exists(exact) : File.Exists(exact))
            return exact;
        string current = Root;
        string[] segments = normalized.Split('/');
        for (int i = 0; i < segments.Length; i++)
        {
            bool last = i == segments.Length - 1;
            string[] entries = Entries(current, last && !directory);
            string? match = entries.FirstOrDefault(e => Path.GetFileName(e) == segments[i])
                ?? entries.FirstOrDefault(e => Path.GetFileName(e).Equals(segments[i], StringComparison.OrdinalIgnoreCase));
            if (match is null)
                return null;
            current = match;
        }
        return current;
    }

    /// <summary>The files, or the folders, directly in <paramref name="folder"/>, in ordinal order.</summary>
    private static string[] Entries(string folder, bool files) =>
        [.. (files ? Directory.EnumerateFiles(folder) : Directory.EnumerateDirectories(folder)).Order(StringComparer.Ordinal)];
}
