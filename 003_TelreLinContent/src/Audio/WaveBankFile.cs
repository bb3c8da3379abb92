/*
 * Parses an XACT wave bank held entirely in memory into its bank header fields and a table of wave
 * entries, rejecting any segment, entry, name or seek table that falls outside the file. Read
 * locates the five segments, decodes the bank header, then builds each entry, pulling its seek
 * table and name from their own segments. The byte array is kept after parsing, so Wave later
 * returns slices of it using the data segment's start plus an entry's offset.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace TelreLin.Content.Audio;

/// <summary>One wave of a wave bank's entry table: its flags, duration and format, where its data is in the bank's
/// data segment, its loop, and its seek table and name where the bank has them.</summary>
public sealed record WaveBankEntry(int Flags, int Duration, MiniWaveFormat Format, int Offset, int Length,
    int LoopStart, int LoopLength, System.Collections.Generic.IReadOnlyList<uint>? SeekTable, string? Name)
{
    /// <summary>
    /// Flags holds the low 4 bits of the entry's first dword and Duration the rest; Offset is
    /// relative to the bank's data segment, not the file.
    /// </summary>
    public int Flags { get; init; } = Flags;
    public int Duration { get; init; } = Duration;
    public MiniWaveFormat Format { get; init; } = Format;
    public int Offset { get; init; } = Offset;
    public int Length { get; init; } = Length;
    public int LoopStart { get; init; } = LoopStart;
    public int LoopLength { get; init; } = LoopLength;
    public System.Collections.Generic.IReadOnlyList<uint>? SeekTable { get; init; } = SeekTable;
    public string? Name { get; init; } = Name;
}

/// <summary>An XACT wave bank (<c>WBND</c>) read whole, its waves cut out of its data on demand.</summary>
public sealed class WaveBankFile
{
    public const uint StreamingFlag = 0x0001;
    public const uint NamesFlag = 0x00010000;
    public const uint CompactFlag = 0x00020000;
    public const uint SeekTablesFlag = 0x00080000;

    private readonly byte[] data;
    /// <summary>
    /// The file offset of the data segment, which every entry's Offset is added to.
    /// </summary>
    private readonly int waves;

    private WaveBankFile(byte[] data, int waves, string name, uint flags, int alignment, ulong buildTime,
        System.Collections.Generic.IReadOnlyList<WaveBankEntry> entries)
    {
        this.data = data;
        this.waves = waves;
        Name = name;
        Flags = flags;
        Alignment = alignment;
        BuildTime = buildTime;
        Entries = entries;
    }

    public string Name { get; }
    public uint Flags { get; }
    public int Alignment { get; }
    public ulong BuildTime { get; }
    public System.Collections.Generic.IReadOnlyList<WaveBankEntry> Entries { get; }

    public static WaveBankFile Read(string path) => Read(System.IO.File.ReadAllBytes(path ?? throw new System.ArgumentNullException(nameof(path))));

    public static WaveBankFile Read(byte[] data)
    {
        System.ArgumentNullException.ThrowIfNull(data);
        // 52 bytes covers the magic, version, one skipped dword and the five offset and length
        // pairs: 12 + 5 * 8.
        if (data.Length < 52 || !data.AsSpan(0, 4).SequenceEqual("WBND"u8))
        {
            throw new System.IO.InvalidDataException("not a wave bank");
        }
        int version = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (version is < 42 or > 46)
        {
            throw new System.IO.InvalidDataException("a wave bank of another XACT version");
        }
        // the segments in order: the bank, the entries, the seek tables, the names, the data
        var segments = Enumerable.Range(0, 5).Select(i => (Offset: I32(data, 12 + i * 8), Length: I32(data, 16 + i * 8))).ToArray();
        // Offsets and lengths are summed as long so that two large values cannot overflow past the
        // check.
        foreach (var (offset, length) in segments)
        {
            if (offset < 0 || length < 0 || (long)offset + length > data.Length)
            {
                throw new System.IO.InvalidDataException("a wave bank segment out of the file");
            }
        }
        int bank = segments[0].Offset;
        // 96 bytes are needed because the build time is read as eight bytes at bank + 88.
        if (segments[0].Length < 96)
        {
            throw new System.IO.InvalidDataException("a short wave bank header");
        }
        uint flags = U32(data, bank);
        int count = I32(data, bank + 4);
        // The name field is 64 ASCII bytes cut at the first NUL; with no NUL all 64 characters are
        // kept.
        string name = Encoding.ASCII.GetString(data, bank + 8, 64).Split('\0')[0];
        int entrySize = I32(data, bank + 72), alignment = I32(data, bank + 80);
        if ((flags & CompactFlag) != 0)
        {
            throw new System.IO.InvalidDataException("compact wave banks are not read");
        }
        // An entry must be at least 24 bytes because fields are read up to the loop length at +20.
        if (count < 0 || entrySize < 24 || (long)count * entrySize > segments[1].Length)
        {
            throw new System.IO.InvalidDataException("a bad wave bank entry table");
        }
        var entries = new WaveBankEntry[count];
        for (int i = 0; i < count; i++)
        {
            int at = segments[1].Offset + i * entrySize;
            // For example 0x00012343 gives flags 3 and duration 0x1234, which is 4660.
            uint flagDuration = U32(data, at);
            int offset = I32(data, at + 8), length = I32(data, at + 12);
            if (offset < 0 || length < 0 || (long)offset + length > segments[4].Length)
            {
                throw new System.IO.InvalidDataException($"wave {i} out of the bank");
            }
            entries[i] = new WaveBankEntry(
                Flags: (int)(flagDuration & 0xF), Duration: (int)(flagDuration >> 4),
                Format: MiniWaveFormat.From(U32(data, at + 4)),
                Offset: offset, Length: length,
                LoopStart: I32(data, at + 16), LoopLength: I32(data, at + 20),
                SeekTable: SeekTable(data, flags, segments, i, count),
                Name: Named(data, flags, segments[3], i));
        }
        return new WaveBankFile(data, segments[4].Offset, name, flags, alignment,
            BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(bank + 88, 8)), entries);
    }

    /// <summary>The raw bytes of a wave's data, unchanged.</summary>
    public System.ReadOnlySpan<byte> Wave(WaveBankEntry entry)
    {
        System.ArgumentNullException.ThrowIfNull(entry);
        // Entries from Read are checked against the data segment; an entry built or changed
        // elsewhere is not, and AsSpan throws if it runs past the array.
        return data.AsSpan(waves + entry.Offset, entry.Length);
    }

    // a wave's seek table: a dword offset per wave, -1 for none, and past those offsets, at each, a count and that many dwords
    private static System.Collections.Generic.IReadOnlyList<uint>? SeekTable(byte[] data, uint flags, (int Offset, int Length)[] segments, int index, int count)
    {
        var (offset, length) = segments[2];
        if ((flags & SeekTablesFlag) == 0 || length == 0)
        {
            return null;
        }
        if ((long)count * 4 > length)
        {
            throw new System.IO.InvalidDataException("a short seek table segment");
        }
        // The table value is relative to the end of the per-wave offset list; for example with 3
        // waves and a value of 8, the count is read at segment offset + 12 + 8.
        int table = I32(data, offset + index * 4);
        if (table == -1)
        {
            return null;
        }
        int at = offset + count * 4 + table;
        // The at >= offset test rejects negative relative offsets, and a count that cannot be read
        // is turned into -1 so the check below throws.
        int entries = at >= offset && at + 4 <= offset + length ? I32(data, at) : -1;
        if (entries < 0 || (long)at + 4 + (long)entries * 4 > offset + length)
        {
            throw new System.IO.InvalidDataException($"wave {index}: a bad seek table");
        }
        return [.. Enumerable.Range(0, entries).Select(j => U32(data, at + 4 + j * 4))];
    }

    /// <summary>
    /// Names are 64-byte slots indexed by wave; a segment of 128 bytes gives names to waves 0 and 1
    /// and null to every later wave.
    /// </summary>
    private static string? Named(byte[] data, uint flags, (int Offset, int Length) names, int index) =>
        (flags & NamesFlag) == 0 || names.Offset + (index + 1) * 64 > names.Offset + names.Length ? null
            : Encoding.ASCII.GetString(data, names.Offset + index * 64, 64).Split('\0')[0];

    private static int I32(byte[] data, int at) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
    private static uint U32(byte[] data, int at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
}
