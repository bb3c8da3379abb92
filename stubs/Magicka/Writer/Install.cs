// The stand-in Magicka install's writer (see Program.cs): the folder written into, the blank
// picture and the bytes of numbers.
using System.Text;
using TelreLin.Content.Xna;
using TelreLin.Tests.Content;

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

    /// <summary>A blank texture XNB: white pixels, one level, of the size given (1x1 unless a reader
    /// or a sheet's rectangles need more).</summary>
    public static byte[] Texture(int width = 1, int height = 1)
    {
        var xnb = new XnbWriter();
        var pixels = new byte[width * height * 4];
        Array.Fill(pixels, (byte)0xFF);
        return xnb.Id(xnb.Reader("Microsoft.Xna.Framework.Content.Texture2DReader"))
            .Int((int)SurfaceFormatXna31.Color).Int(width).Int(height).Int(1).Int(pixels.Length).Bytes(pixels)
            .Uncompressed();
    }

    public static byte[] Floats(params float[] values) => [.. values.SelectMany(BitConverter.GetBytes)];

    public static byte[] Shorts(params ushort[] values) => [.. values.SelectMany(BitConverter.GetBytes)];
}
