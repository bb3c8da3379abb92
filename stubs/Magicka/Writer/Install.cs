using System.Text;

namespace TelreLin.StandIn;

/// <summary>The install being written: its root folder and the Content folder the game reads.</summary>
internal sealed class Install(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>Writes a file under Content, making its folders.</summary>
    public void Write(string path, byte[] bytes) => WriteBeside(Path.Combine("Content", path), bytes);

    public void Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

    /// <summary>Writes a file relative to the install's root, beside Content (such as a DLL).</summary>
    public void WriteBeside(string path, byte[] bytes)
    {
        string full = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }

    public static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];

    public static byte[] Shorts(params ushort[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
}
