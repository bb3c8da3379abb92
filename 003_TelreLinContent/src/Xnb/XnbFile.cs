using System.Buffers.Binary;
using System.IO;
using TelreLin.Content.Lzx;

namespace TelreLin.Content.Xnb;

/// <summary>
/// An XNB file: its framework stamp, type-reader table, shared resources and content object.
/// </summary>
public sealed partial class XnbFile
{
    /// <summary>The XNB format version of XNA 3.1, which Magicka uses.</summary>
    public const byte SupportedVersion = 4;

    /// <remarks>"XNB", the platform letter, version, flags and the 32-bit file size.</remarks>
    private const int HeaderSize = 10;
    /// <summary>
    /// Compressed files carry the decompressed size as a further 32-bit field after the common
    /// header.
    /// </summary>
    private const int CompressedHeaderSize = HeaderSize + 4;
    private const byte CompressedFlag = 0x80;
    private const int DefaultFrameSize = 32 * 1024;
    /// <summary>The largest decompressed size accepted.</summary>
    private const int MaxDecompressedSize = 256 * 1024 * 1024;
    /// <remarks>Stops a corrupt count from reserving an array.</remarks>
    private const int MaxTypeReaders = 0x400;

    private XnbFile(char platform, byte formatVersion, bool isCompressed, IReadOnlyList<XnbTypeReader> typeReaders, int sharedResourceCount, ReadOnlyMemory<byte> objects)
    {
        Platform = platform;
        FormatVersion = formatVersion;
        IsCompressed = isCompressed;
        TypeReaders = typeReaders;
        SharedResourceCount = sharedResourceCount;
        Objects = objects;
    }

    /// <summary>The platform letter the file was built for.</summary>
    public char Platform { get; }
    /// <summary>The XNB format version.</summary>
    public byte FormatVersion { get; }
    /// <summary>Whether the file was stored LZX-compressed.</summary>
    public bool IsCompressed { get; }
    /// <summary>The type-reader table the objects are written against.</summary>
    public IReadOnlyList<XnbTypeReader> TypeReaders { get; }
    /// <summary>How many shared resources the objects' references index into; see <see cref="SharedResourceRef"/>.</summary>
    public int SharedResourceCount { get; }
    /// <summary>
    /// The decompressed object section.
    /// </summary>
    public ReadOnlyMemory<byte> Objects { get; }

    /// <summary>Parses and, if compressed, decompresses an XNB file.</summary>
    /// <exception cref="InvalidDataException">The file is truncated, version-mismatched, has
    /// implausible counts, or does not decompress to its declared size.</exception>
    public static XnbFile Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeaderSize || !file[..3].SequenceEqual("XNB"u8))
            throw new InvalidDataException("not an XNB file");
        var platform = file[3];
        var version = file[4];
        if (version is not SupportedVersion)
            throw new InvalidDataException($"XNB format version {version} is not supported; Magicka uses version {SupportedVersion} (XNA 3.1)");
        var flags = file[5];
        // A size above int.MaxValue turns negative here and fails the lower-bound check below.
        var totalSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(file[6..]);
        // Bytes past the declared size are ignored.
        if (totalSize < HeaderSize || totalSize > file.Length)
            throw new InvalidDataException($"XNB size {totalSize} does not match the data ({file.Length} bytes)");
        // Decompress is given the header too, since it reads the size field at offset HeaderSize
        // and the frames from CompressedHeaderSize.
        var body = (flags & CompressedFlag) != 0
            ? Decompress(file[..totalSize])
            : file[HeaderSize..totalSize].ToArray();
        return Parse((char)platform, version, (flags & CompressedFlag) is not 0, body);
    }

    private static byte[] Decompress(ReadOnlySpan<byte> file)
    {
        if (file.Length < CompressedHeaderSize)
            throw new InvalidDataException("compressed XNB without a size field");
        var decompressedSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(file[HeaderSize..]);
        // Each frame is at least a 2-byte header plus one data byte. For example, 300 bytes after
        // the header hold at most 100 frames, so at most 3,276,800 bytes may be claimed.
        var frameCount = (file.Length - CompressedHeaderSize) / 3; // the smallest a frame can be is three bytes
        // Rejects a size made negative by the cast as well as one above the cap, before the output
        // array is allocated.
        if (decompressedSize is < 0 or > MaxDecompressedSize || decompressedSize > frameCount * (long)DefaultFrameSize)
            throw new InvalidDataException($"implausible decompressed XNB size {decompressedSize}");
        var output = new byte[decompressedSize];
        var decoder = new LzxDecoder(16);
        var position = CompressedHeaderSize;
        for (var done = 0; done < decompressedSize;)
        {
            var (frameSize, frameLength, headerSize) = ReadFrameHeader(file, position);
            position += headerSize;
            // A zero-length frame is rejected, which keeps the three-byte minimum the size check
            // relies on.
            if (frameLength == 0 || position + frameLength > file.Length)
                throw new InvalidDataException("XNB compressed frame runs past the end of the file");
            // The last frame is clipped to what is still owed, so a frame declaring more than
            // remains never writes past the output.
            var produced = Math.Min(frameSize, decompressedSize - done);
            decoder.Decompress(file.Slice(position, frameLength), output.AsSpan(done, produced));
            position += frameLength;
            done += produced;
        }
        return output;
    }

    /// <summary>
    /// The frame header: a uint16, or <c>0xFFFF</c> followed by two uint16s when the frame is not
    /// <see cref="DefaultFrameSize"/> bytes long. Returns the frame's decompressed size, its
    /// compressed size and the header's own length.
    /// </summary>
    private static (int FrameSize, int CompressedLength, int HeaderSize) ReadFrameHeader(ReadOnlySpan<byte> file, int position)
    {
        if (position + 2 > file.Length)
            throw new InvalidDataException("XNB compressed data ends before its declared size");
        // Frame header fields are big-endian, unlike the little-endian file header. Bytes 0x12
        // 0x34 mean a full 32 KiB frame of 4660 compressed bytes. A leading 0xFF always selects
        // the long form.
        if (file[position] is not 0xFF)
            return (DefaultFrameSize, (file[position] << 8) | file[position + 1], 2);
        if (position + 5 > file.Length)
            throw new InvalidDataException("truncated XNB frame header");
        var frameSize = (file[position + 1] << 8) | file[position + 2];
        var length = (file[position + 3] << 8) | file[position + 4];
        // A zero frame size would consume input while producing no output.
        if (frameSize is > DefaultFrameSize or 0)
            throw new InvalidDataException($"XNB frame size {frameSize} outside 1..{DefaultFrameSize}");
        return (frameSize, length, 5);
    }
}
