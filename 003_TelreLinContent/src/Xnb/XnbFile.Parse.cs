using System.IO;
using System.Text;

namespace TelreLin.Content.Xnb;

public sealed partial class XnbFile
{
    /// <summary>
    /// Reads the decompressed body's head: the 7-bit count of type readers, each reader's name and
    /// version, and the 7-bit count of shared resources. What follows, the primary object and the
    /// shared resources, is kept as <see cref="Objects"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">The head is truncated or its counts are implausible.</exception>
    private static XnbFile Parse(char platform, byte formatVersion, bool isCompressed, byte[] body)
    {
        using var stream = new MemoryStream(body, writable: false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        try
        {
            int readerCount = reader.Read7BitEncodedInt();
            if (readerCount is < 0 or > MaxTypeReaders)
                throw new InvalidDataException($"implausible XNB type reader count {readerCount}");
            var typeReaders = new XnbTypeReader[readerCount];
            for (int i = 0; i < readerCount; i++)
                typeReaders[i] = new XnbTypeReader(reader.ReadString(), reader.ReadInt32());
            int sharedResourceCount = reader.Read7BitEncodedInt();
            // Every shared resource takes at least its one-byte type id, so more than the bytes
            // left cannot be right.
            if (sharedResourceCount < 0 || sharedResourceCount > body.Length - stream.Position)
                throw new InvalidDataException($"implausible XNB shared resource count {sharedResourceCount}");
            var objects = new ReadOnlyMemory<byte>(body, (int)stream.Position, body.Length - (int)stream.Position);
            return new XnbFile(platform, formatVersion, isCompressed, typeReaders, sharedResourceCount, objects);
        }
        catch (Exception e) when (e is EndOfStreamException or FormatException)
        {
            // A 7-bit count that runs on too long throws FormatException; both mean a bad head.
            throw new InvalidDataException("truncated XNB type reader table", e);
        }
    }
}
