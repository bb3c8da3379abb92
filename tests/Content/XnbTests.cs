using TelreLin.Content;
using TelreLin.Content.Lzx;
using TelreLin.Content.Xna;
using TelreLin.Content.Xnb;
using Xunit;

namespace TelreLin.Tests.Content;

public class XnbTests
{
    private const string Framework = ", Microsoft.Xna.Framework, Version=3.1.0.0, Culture=neutral, PublicKeyToken=6d5c3888ef60e27d";

    /// <summary>
    /// A list of two strings as the primary object and a 2x1 texture as the one shared resource,
    /// with a run of zero bytes the compressor turns into matches.
    /// </summary>
    private static XnbWriter ListAndTexture()
    {
        var xnb = new XnbWriter { SharedResources = 1 };
        int list = xnb.Reader("Microsoft.Xna.Framework.Content.ListReader`1[[System.String, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]" + Framework);
        int text = xnb.Reader("Microsoft.Xna.Framework.Content.StringReader" + Framework);
        int texture = xnb.Reader("Microsoft.Xna.Framework.Content.Texture2DReader" + Framework);
        xnb.Id(list).UInt(2).Id(text).String("wizard").Id(text).String("goblin");
        xnb.Id(texture).Int((int)SurfaceFormatXna31.Color).UInt(2).UInt(1).UInt(1)
            .UInt(8).Bytes([0, 0, 0, 0, 0, 0, 0, 255]);
        return xnb;
    }

    private static void AssertListAndTexture(XnbContent content)
    {
        Assert.Equal(["wizard", "goblin"], Assert.IsAssignableFrom<IReadOnlyList<string>>(content.Root));
        var texture = Assert.IsType<Texture2DContent>(content.Resolve(new SharedResourceRef(0)));
        Assert.Equal((SurfaceFormatXna31.Color, 2, 1), (texture.Format, texture.Width, texture.Height));
        Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0, 255 }, texture.Levels[0]);
    }

    [Fact]
    public void LoaderReadsAnAssetInAnyLetterCaseThroughTheRegistry()
    {
        using var folder = new ContentFolder().Write("Models/Props/Table.xnb", ListAndTexture().Uncompressed());
        var loader = new ContentLoader(folder.Files, XnbReaderRegistry.Magicka);

        XnbContent content = loader.Load("models\\props\\TABLE");

        AssertListAndTexture(content);
        Assert.Same(content, loader.Load("Models/Props/Table"));
        Assert.NotSame(content, loader.LoadUncached("Models/Props/Table"));
        Assert.Same(content, loader.LoadReference("Models/Chairs/Chair", new ExternalReference("../Props/Table")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CompressedFileDecompressesThroughLzxToTheSameObjects(bool uncompressedBlock)
    {
        XnbWriter xnb = ListAndTexture();
        byte[] compressed = xnb.Compressed(uncompressedBlock);

        XnbFile file = XnbFile.Read(compressed);

        Assert.True(file.IsCompressed);
        Assert.Equal(["ListReader<String>", "StringReader", "Texture2DReader"], file.TypeReaders.Select(r => r.Key));
        AssertListAndTexture(XnbContent.Read(file, XnbReaderRegistry.Standard));
    }

    [Fact]
    public void BadFilesAreRefusedWithTheReason()
    {
        var xnb = new XnbWriter();
        int unknown = xnb.Reader("Magicka.ContentReaders.NoSuchReader, Magicka");
        xnb.Id(unknown);

        Assert.Contains("version 5", Assert.Throws<InvalidDataException>(() => XnbFile.Read(xnb.Uncompressed(version: 5))).Message);
        Assert.Equal("NoSuchReader", Assert.Throws<XnbUnsupportedReaderException>(
            () => XnbContent.Read(XnbFile.Read(xnb.Uncompressed()), XnbReaderRegistry.Magicka)).ReaderKey);
        byte[] truncated = xnb.Uncompressed()[..12];
        truncated[6] = 12;
        Assert.Throws<InvalidDataException>(() => XnbFile.Read(truncated));
        // A block type of 0 is none of LZX's three: its bits follow the E8 bit at the top of the
        // first little-endian word, the frame's second byte.
        byte[] compressed = xnb.Compressed();
        compressed[20] &= 0b1000_1111;
        Assert.Contains("block type", Assert.Throws<InvalidDataException>(() => XnbFile.Read(compressed)).Message);
    }

    [Fact]
    public void AnOddUncompressedBlockSplitAcrossFramesSkipsItsPadByteOnce()
    {
        byte[] offsets = [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0];
        // E8 bit 0, block type 3 (uncompressed), length 5 in 24 bits; then offsets and the first 3 bytes.
        byte[] first = [0x00, 0x30, 0x50, 0x00, .. offsets, 10, 11, 12];
        // The block's last 2 bytes, its pad byte (5 is odd), then an uncompressed block of 1 byte.
        byte[] second = [13, 14, 0, 0x00, 0x60, 0x20, 0x00, .. offsets, 15, 0];
        var decoder = new LzxDecoder();
        byte[] a = new byte[3], b = new byte[3];

        decoder.Decompress(first, a);
        decoder.Decompress(second, b);

        Assert.Equal([10, 11, 12, 13, 14, 15], [.. a, .. b]);
    }
}
