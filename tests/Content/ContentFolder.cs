/*
 * Gives each test its own content root in a fresh temporary directory, filled by chained Write
 * calls, read through a new ContentFileSystem and deleted with all its contents on Dispose.
 */
using System.Text;
using TelreLin.Content;

namespace TelreLin.Tests.Content;

/// <summary>A content folder in a temporary directory, with the small files a test writes into it.</summary>
internal sealed class ContentFolder : IDisposable
{
    public ContentFolder() => Directory.CreateDirectory(Root);

    /// <summary>
    /// A new GUID per instance, without hyphens, keeps tests from sharing a folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "telrelin-content-" + Guid.NewGuid().ToString("N"));

    public ContentFileSystem Files => new(Root);

    public ContentFolder Write(string path, byte[] bytes)
    {
        string full = Path.Combine(Root, path);
        // Creates any missing parent folders, so a nested path such as Models/Props/Table.xnb can
        // be written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return this;
    }

    public ContentFolder Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
