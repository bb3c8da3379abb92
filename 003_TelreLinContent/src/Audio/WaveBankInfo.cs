using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace TelreLin.Content.Audio;

/// <summary>
/// The header of an Xact 3 wavebank (a .xwb).
/// </summary>
public sealed record WaveBankInfo(string Name, bool IsStreaming, IReadOnlyList<WaveFormat> Entries) {
	public IReadOnlyList<WaveFormat> Entries {
		get;
		init;
	} = Entries;

	public string Name {
		get;
		init;
	} = Name;

	public bool IsStreaming {
		get;
		init;
	} = IsStreaming;

	/// <summary>
	/// True when any entry is WMA; such a bank needs XwmaFile wrapping before its waves can be
	/// played.
	/// </summary>
	public bool UsesWma => Entries.Contains(WaveFormat.Wma);

	const uint StreamingFlag = 0x00000001;
	const uint CompactFlag = 0x00020000;
	const int HeaderSize = 52;

	/// <summary>
	/// Reads the bank's header and its table of contents.
	/// </summary>
	public static WaveBankInfo Read(string path) {
		ArgumentNullException.ThrowIfNull(path);

		using FileStream stream = File.OpenRead(path);
		byte[] header = new byte[HeaderSize];
		stream.ReadExactly(header);
		// The signature is checked before any segment offset in the header is trusted.
		if (!header.AsSpan(0, 4).SequenceEqual("WBND"u8)) {
			throw new InvalidDataException($"{path} is not a wave bank");
		}

		(uint metadataOffset, uint _) = Segment(header, 0);
		(uint entriesOffset, uint entriesSize) = Segment(header, 1);

		// The 96-byte properties block at the offset: the flags, the entry count, the name, the entry size and
		// the format of a compact bank's entries.
		byte[] properties = new byte[96];
		stream.Position = metadataOffset;
		stream.ReadExactly(properties);
		uint flags = U32(properties, 0);
		// A count past int.MaxValue turns negative here and is rejected by the check below.
		int count = (int) U32(properties, 4);
		string name = Encoding.ASCII.GetString(properties, 8, 64).TrimEnd('\0');
		int entrySize = (int) U32(properties, 72);
		uint compactEntry = U32(properties, 84);

		// Non-compact entries need 8 bytes or more, since each format is read at byte 4. The long
		// product keeps a huge count from wrapping past the segment length.
		if (count < 0 || entrySize < ((flags & CompactFlag) != 0 ? 4 : 8) || ((flags & CompactFlag) == 0 && (long) count * entrySize > entriesSize)) {
			throw new InvalidDataException($"{path}: a bad entry table");
		}

		// The format of an entry is the low two bits of its u32 at byte 4, and a compact bank keeps every
		// entry's the same, so one read serves them all.
		WaveFormat[] entries = new WaveFormat[count];
		if ((flags & CompactFlag) != 0) {
			Array.Fill(entries, (WaveFormat) (compactEntry & 3));
		} else {
			// The product fits the segment's length, but that u32 can still exceed int.MaxValue,
			// so checked throws OverflowException instead of wrapping.
			byte[] table = new byte[checked(count * entrySize)];
			stream.Position = entriesOffset;
			stream.ReadExactly(table);
			for (int i = 0; i < count; i++) {
				entries[i] = (WaveFormat) (U32(table, i * entrySize + 4) & 3);
			}
		}

		return new WaveBankInfo(name, (flags & StreamingFlag) != 0, entries);
	}

	static (uint Offset, uint Length) Segment(byte[] header, int index) {
		// Segment i sits at byte 12 + 8i as an offset then a length, so segment 1 is at bytes 20
		// and 24.
		return (U32(header, 12 + index * 8), U32(header, 16 + index * 8));
	}

	static uint U32(byte[] data, int at) {
		return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at, 4));
	}
}
