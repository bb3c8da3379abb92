using System;
using System.Buffers.Binary;
using System.IO;

namespace TelreLin.Content.Lzx;

/// <summary>
/// Reads the little-endian 16-bit word stream LZX uses. Bits come out of each word most
/// significant first, and uncompressed data is handled word-aligned. A short read past the end of
/// the frame yields zeros; reading further than that is an error.
/// </summary>
internal ref struct LzxBitReader
{
    // How far past the end of the frame words may be fetched (as zeros) before it counts as an
    // error.
    private const int MaxOverrunBytes = 16;

    private readonly ReadOnlySpan<byte> data;
    private int position;
    private ulong buffer;
    private int bitCount;

    public LzxBitReader(ReadOnlySpan<byte> data)
    {
        this.data = data;
        this.position = 0;
        this.buffer = 0;
        this.bitCount = 0;
    }

    public uint Peek(int count)
    {
        while (bitCount < count) FillWord();
        // The unread bits sit at the low end of the buffer, and the next bit to read is the
        // highest of them.
        return (uint)(buffer >> (bitCount - count)) & ((1u << count) - 1);
    }

    public void Skip(int count)
    {
        bitCount -= count;
        // Clearing the consumed bits keeps only bitCount bits in the buffer, so the 16-bit shift
        // in FillWord loses nothing.
        buffer &= (1UL << bitCount) - 1;
    }

    /// <summary>
    /// Reads <paramref name="count"/> bits. Counts above 16 are fine, since the buffer is 64 bits
    /// wide; the verbatim match-offset codes need up to 17.
    /// </summary>
    public uint Read(int count)
    {
        if (count == 0) return 0;
        uint value = Peek(count);
        Skip(count);
        return value;
    }

    /// <summary>
    /// Rewinds two bytes if the buffer holds more than a whole word: raw data then starts on a word
    /// boundary and anything already fetched into the buffer is thrown away.
    /// </summary>
    public void AlignForRawData()
    {
        if (bitCount < MaxOverrunBytes) FillWord();
        if (bitCount > MaxOverrunBytes) position -= 2;

        bitCount = 0;
        buffer = 0;
    }

    public ReadOnlySpan<byte> ReadRaw(int count)
    {
        if (bitCount != 0) throw new InvalidOperationException("raw data must start on a word boundary");
        if (position + count > data.Length)
        {
            throw new InvalidDataException("LZX uncompressed block runs past the end of its frame");
        }

        var raw = data.Slice(position, count);
        position += count;
        return raw;
    }

    /// <summary>
    /// Uncompressed data is word-padded, so an odd length is followed by a pad byte, which is
    /// skipped here.
    /// </summary>
    public void SkipRawPadding(int rawCount)
    {
        // Five raw bytes are followed by one pad byte. Six raw bytes have none.
        if ((rawCount & 1) != 0) position++;
    }

    private void FillWord()
    {
        uint word = 0;
        // The lone last byte of an odd-length frame is never read as part of a word. It counts as
        // overrun and yields zeros.
        if (position + 1 < data.Length)
        {
            word = BinaryPrimitives.ReadUInt16LittleEndian(data[position..]);
        }
        else if (position - data.Length >= MaxOverrunBytes)
        {
            throw new InvalidDataException("LZX bit stream runs past the end of its frame");
        }

        // This advances even past the end, so position also measures the overrun. With a 100-byte
        // frame, zero words are fetched at 100 through 114, and the fetch at 116 throws.
        position += 2;
        buffer = (buffer << 16) | word;
        bitCount += 16;
    }
}
