using System.Buffers.Binary;
using System.Text;

namespace TelreLin.Tests.Content;

/// <summary>
/// Writes XNB files as the XNA 3.1 content pipeline lays them out: the header, the type-reader
/// table, the shared resource count and the objects; compressed with a small LZX encoder that
/// writes one verbatim block of literals and repeat matches.
/// </summary>
internal sealed class XnbWriter
{
    private readonly MemoryStream objects = new();
    private readonly BinaryWriter writer;
    private readonly List<(string Name, int Version)> readers = [];

    public XnbWriter() => writer = new BinaryWriter(objects, Encoding.UTF8);

    public int SharedResources { get; set; }

    /// <summary>Adds a reader to the table and returns its 1-based type id.</summary>
    public int Reader(string name, int version = 0)
    {
        readers.Add((name, version));
        return readers.Count;
    }

    public XnbWriter Id(int id) { writer.Write7BitEncodedInt(id); return this; }
    public XnbWriter String(string value) { writer.Write(value); return this; }
    public XnbWriter Int(int value) { writer.Write(value); return this; }
    public XnbWriter UInt(uint value) { writer.Write(value); return this; }
    public XnbWriter Bytes(byte[] value) { writer.Write(value); return this; }

    /// <summary>The decompressed body: reader table, shared resource count, objects.</summary>
    public byte[] Body()
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body, Encoding.UTF8);
        w.Write7BitEncodedInt(readers.Count);
        foreach (var (name, version) in readers) { w.Write(name); w.Write(version); }
        w.Write7BitEncodedInt(SharedResources);
        w.Write(objects.ToArray());
        return body.ToArray();
    }

    public byte[] Uncompressed(byte version = 4)
    {
        byte[] body = Body();
        byte[] file = new byte[10 + body.Length];
        "XNBw"u8.CopyTo(file);
        file[4] = version;
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(6), (uint)file.Length);
        body.CopyTo(file, 10);
        return file;
    }

    /// <param name="raw">Stores the body as one uncompressed LZX block instead of a verbatim one.</param>
    public byte[] Compressed(bool raw = false)
    {
        byte[] body = Body();
        byte[] frame = raw ? Lzx.Raw(body) : Lzx.Encode(body);
        byte[] file = new byte[14 + 5 + frame.Length];
        "XNBw"u8.CopyTo(file);
        file[4] = 4;
        file[5] = 0x80;
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(6), (uint)file.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(10), (uint)body.Length);
        // One frame shorter than 32 KiB: 0xFF, its size and its compressed length, big-endian.
        file[14] = 0xFF;
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(15), (ushort)body.Length);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(17), (ushort)frame.Length);
        frame.CopyTo(file, 19);
        return file;
    }

    /// <summary>
    /// A minimal LZX encoder: one verbatim block whose main tree gives every literal and the
    /// "repeat the last offset, length 4" match a 9-bit code; a run of a byte repeated four more
    /// times becomes that match (the first recent offset starts at 1).
    /// </summary>
    private static class Lzx
    {
        private const int RepeatFour = 256 + 2; // position slot 0, length header 2: length 4

        public static byte[] Encode(byte[] data)
        {
            var bits = new BitWriter();
            bits.Put(0, 1);                      // no E8 translation
            bits.Put(1, 3);                      // a verbatim block
            bits.Put((uint)data.Length >> 8, 16);
            bits.Put((uint)data.Length & 0xFF, 8);
            // The 256 literal lengths, all 9: pre-tree codes 0 -> "0", 8 -> "1"; length 9 from 0 is code 8.
            PreTree(bits, 0, 8);
            for (int i = 0; i < 256; i++) bits.Put(1, 1);
            // The match lengths (32 slots * 8): only the repeat-four match has a code.
            PreTree(bits, 0, 8);
            for (int i = 0; i < 256; i++) bits.Put(i == RepeatFour - 256 ? 1u : 0u, 1);
            // The length tree: all zero.
            PreTree(bits, 0, null);
            for (int i = 0; i < 249; i++) bits.Put(0, 1);
            for (int i = 0; i < data.Length;)
            {
                if (i > 0 && i + 4 <= data.Length && data.AsSpan(i, 4).IndexOfAnyExcept(data[i - 1]) < 0)
                {
                    bits.Put(256, 9);
                    i += 4;
                }
                else
                {
                    bits.Put(data[i], 9);
                    i++;
                }
            }
            return bits.ToArray();
        }

        /// <summary>
        /// One uncompressed block: its header, padding to the next 16-bit word (a whole word when
        /// already there), the three recent offsets, the bytes, and a pad byte after an odd count.
        /// </summary>
        public static byte[] Raw(byte[] data)
        {
            var bits = new BitWriter();
            bits.Put(0, 1);
            bits.Put(3, 3);
            bits.Put((uint)data.Length >> 8, 16);
            bits.Put((uint)data.Length & 0xFF, 8);
            List<byte> frame = [.. bits.ToArray()];
            foreach (int offset in new[] { 1, 1, 1 })
                frame.AddRange(BitConverter.GetBytes(offset));
            frame.AddRange(data);
            if (data.Length % 2 == 1) frame.Add(0);
            return [.. frame];
        }

        /// <summary>A pre-tree giving <paramref name="first"/> and, if any, <paramref name="second"/> one-bit codes.</summary>
        private static void PreTree(BitWriter bits, int first, int? second)
        {
            for (int symbol = 0; symbol < 20; symbol++)
                bits.Put(symbol == first || symbol == second ? 1u : 0u, 4);
        }
    }

    /// <summary>Bits most significant first, in little-endian 16-bit words.</summary>
    private sealed class BitWriter
    {
        private readonly List<byte> bytes = [];
        private uint word;
        private int count;

        public void Put(uint value, int width)
        {
            for (int i = width - 1; i >= 0; i--)
            {
                word = word << 1 | (value >> i & 1);
                if (++count == 16)
                {
                    bytes.Add((byte)word);
                    bytes.Add((byte)(word >> 8));
                    word = 0;
                    count = 0;
                }
            }
        }

        public byte[] ToArray()
        {
            if (count > 0) Put(0, 16 - count);
            return [.. bytes];
        }
    }
}
