using System.Buffers.Binary;

namespace TelreLin.Content.Effects;

/// <summary>
/// At is where the resource record starts in the blob; the remaining ints are its first five words
/// in file order, and Code holds only the bytecode, without its padding.
/// </summary>
public sealed record Fx2Resource(int At, int Technique, int Pass, int Element, int State, int Usage, byte[] Code);

public sealed class Fx2Effect
{
    /// <summary><c>fx_2_0</c> read as little-endian.</summary>
    public const uint Tag = 0xFEFF_0901;

    /// <summary>The tag and the offset word that come before the blob.</summary>
    public const int HeaderSize = 8;

    private Fx2Effect(IReadOnlyList<Fx2Parameter> parameters, IReadOnlyList<Fx2Pass> passes,
        IReadOnlyList<Fx2SamplerState> samplerStates, IReadOnlyList<Fx2Resource> resources)
    {
        Parameters = parameters;
        Passes = passes;
        SamplerStates = samplerStates;
        Resources = resources;
    }

    public IReadOnlyList<Fx2Parameter> Parameters { get; }
    public IReadOnlyList<Fx2Pass> Passes { get; }
    public IReadOnlyList<Fx2SamplerState> SamplerStates { get; }
    public IReadOnlyList<Fx2Resource> Resources { get; }

    public static Fx2Effect Parse(ReadOnlySpan<byte> effect)
    {
        // Anything shorter than the header, or without the tag in its first word, is rejected
        // before any offset is trusted.
        if (effect.Length < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(effect) != Tag)
            throw new InvalidDataException("not an fx_2_0 effect");

        // The second header word is where the tables start within the blob.
        var blob = effect[HeaderSize..];
        // Offsets stored in the effect are relative to the blob after the 8-byte header, so every
        // read is done against that slice.
        var reader = new BlobReader(blob, (int)BinaryPrimitives.ReadUInt32LittleEndian(effect[4..]));

        // Two counts, then two words that are skipped.
        int variableCount = reader.Count(16), techniqueCount = reader.Count(12);
        reader.U32(); reader.U32();

        var samplerStates = new List<Fx2SamplerState>();
        var parameters = new List<Fx2Parameter>();
        for (int i = 0; i < variableCount; i++)
        {
            // Each variable entry is three words, then an annotation count with 8 bytes per
            // annotation.
            int record = (int)reader.U32();
            int annotationsAt = (int)reader.U32();
            uint variableBitfield = reader.U32();
            reader.Skip(8 * reader.Count(8));
            // The parameter record keeps its type at +0, class at +4, and two name offsets at +8
            // and +12; an offset of 0 gives an empty string.
            parameters.Add(new Fx2Parameter(reader.Name((int)reader.At(record + 8)), reader.Name((int)reader.At(record + 12)),
                variableBitfield, (Fx2ParameterClass)reader.At(record + 4), (Fx2ParameterType)reader.At(record)));

            // For sampler types the second entry word points at a state count followed by 16-byte
            // state records.
            if (SamplerTypes.Contains(reader.At(record)))
            {
                int samplerCount = (int)reader.At(annotationsAt);
                for (int s = 0; s < samplerCount; s++)
                {
                    // 16-byte state records after the count, the value offset in their last word.
                    int header = annotationsAt + 4 + 16 * s, value = (int)reader.At(header + 12);
                    // Each state keeps its record offset, the record's first word, its value
                    // offset and the word stored there.
                    samplerStates.Add(new Fx2SamplerState(header, (int)reader.At(header), value, reader.At(value)));
                }
            }
        }

        var passes = new List<Fx2Pass>();
        for (int t = 0; t < techniqueCount; t++)
        {
            reader.U32();
            // Each pass is at least three words, so the pass count is checked against 12 bytes per
            // pass.
            int annotations = reader.Count(8), passCount = reader.Count(12);
            reader.Skip(8 * annotations);

            for (int p = 0; p < passCount; p++)
            {
                reader.U32();
                int passAnnotations = reader.Count(8);
                // The offset of the state count is kept with the pass.
                int stateCountAt = reader.Position;
                int stateCount = reader.Count(16);                                   // each state is 4 words = 16 bytes
                reader.Skip(8 * passAnnotations);

                var states = new Fx2State[stateCount];
                for (int s = 0; s < stateCount; s++)
                {
                    int at = reader.Position;
                    int operation = (int)reader.U32();
                    reader.U32(); reader.U32();
                    int valueOffset = (int)reader.U32();
                    // Of the four state words only the first and the value offset are used; the
                    // two in between are skipped.
                    states[s] = new Fx2State(operation, at, reader.At(valueOffset));
                }
                passes.Add(new Fx2Pass(t, p, stateCountAt, states));
            }
        }

        // The object count, then the resource count.
        int objectCount = reader.Count(8), resourceCount = reader.Count(24);
        // Each object is a word, then a byte length, then that many bytes padded to a 4-byte
        // boundary.
        for (int i = 0; i < objectCount; i++)
        {
            reader.U32();
            reader.Skip(Align(reader.Count(1)));
        }

        var resources = new List<Fx2Resource>();
        for (int r = 0; r < resourceCount; r++)
        {
            // The position is taken before the five header words are consumed, so it matches the
            // record's start.
            int record = reader.Position;
            int technique = (int)reader.U32(), pass = (int)reader.U32(), element = (int)reader.U32(),
                state = (int)reader.U32(), usage = (int)reader.U32();
            int codeSize = reader.Count(1);
            // The bytecode is "a little endian raw DWORD array" and every resource's code is padded
            // to a 4-byte boundary — the next record must start on one.
            var code = reader.Bytes(codeSize);
            // Example: a 10-byte shader is followed by 2 padding bytes, leaving the reader at 12.
            reader.Skip(Align(codeSize) - codeSize);
            resources.Add(new Fx2Resource(record, technique, pass, element, state, usage, code));
        }

        // The effect must end exactly after the last resource; trailing bytes are treated as an
        // error rather than ignored.
        if (reader.Position != blob.Length)
            throw new InvalidDataException($"{blob.Length - reader.Position} unparsed bytes after the resources");
        return new Fx2Effect(parameters, passes, samplerStates, resources);
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 0 stays 0, 5 becomes 8, 8 stays 8.
    /// </summary>
    internal static int Align(int size) => (size + 3) & ~3;

    // The sampler parameter types.
    static readonly IReadOnlySet<uint> SamplerTypes = new HashSet<uint> { 0xA, 0xB, 0xC, 0xD, 0xE };

    /// <summary>The blob's words, with bounds- and sanity-checks.</summary>
    ref struct BlobReader(ReadOnlySpan<byte> blob, int position)
    {
        // A ref struct cannot capture a span parameter, so the span is kept in a field of its name.
        private readonly ReadOnlySpan<byte> blob = blob;
        public int Position { readonly get; private set; } = position;

        public uint U32()
        {
            var value = At(Position);
            Position += 4;
            return value;
        }

        /// <summary>Reads a count and checks <paramref name="itemSize"/>× it can still fit.</summary>
        public int Count(int itemSize)
        {
            uint count = U32();
            // The product is computed in long, so a huge count cannot wrap. Every call passes an
            // itemSize of at least 1, so a count that passes fits the remaining bytes and the int
            // cast cannot overflow.
            if ((long)count * itemSize > blob.Length - Position)
                throw new InvalidDataException($"effect count {count} exceeds the remaining data");
            return (int)count;
        }

        public void Skip(int bytes)
        {
            // A negative size is rejected, and the sum is in long so it cannot wrap past
            // int.MaxValue.
            if (bytes < 0 || (long)Position + bytes > blob.Length)
                throw new InvalidDataException("effect structure runs past the end of the data");
            Position += bytes;
        }

        public byte[] Bytes(int count)
        {
            int at = Position;
            // The skip runs first so its bounds check covers the slice.
            Skip(count);
            return blob.Slice(at, count).ToArray();
        }

        /// <summary>Reads a string record: a length, then the text and a NUL.</summary>
        public readonly string Name(int offset)
        {
            if (offset == 0) return "";                                  // an offsetless name
            uint length = At(offset);
            // This compares in long, so a length near uint.MaxValue or an offset near the end
            // cannot wrap. A length that passes is below blob.Length, so the checked cast
            // succeeds.
            if ((long)length > blob.Length - offset - 4)
                throw new InvalidDataException($"effect name at {offset} runs past the end of the data");
            var bytes = blob.Slice(offset + 4, checked((int)length));
            // The text stops at the first NUL; with none, the whole recorded length is used.
            int nul = bytes.IndexOf((byte)0);
            // Latin1 maps each byte to one char, so no byte sequence fails to decode.
            return System.Text.Encoding.Latin1.GetString(nul < 0 ? bytes : bytes[..nul]);
        }

        /// <summary>Reads a word at an absolute offset.</summary>
        public readonly uint At(int offset)
        {
            // The 4L keeps offset + 4 from overflowing near int.MaxValue.
            if (offset < 0 || offset + 4L > blob.Length)
                throw new InvalidDataException($"effect offset {offset} outside the data");
            return BinaryPrimitives.ReadUInt32LittleEndian(blob[offset..]);
        }
    }
}
