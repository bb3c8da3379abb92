using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Xnb;

/// <summary>
/// Reads the object section of an XNB file: typed objects, shared resource references
/// and primitive values.
/// </summary>
public sealed class XnbContentReader
{
    /// <summary>The deepest object nesting <see cref="ReadObject()" /> accepts.</summary>
    public const int MaxDepth = 64;

    private readonly BinaryReader reader;
    private readonly IReadOnlyList<XnbTypeReader> table;
    private readonly XnbReaderRegistry registry;
    // slot i is the reader for type id i + 1, resolved and cached the first time it is indexed
    private readonly XnbTypeReaderFunc[] resolved;
    private int depth;
    /// <summary>
    /// Minus one means no type reader is running, which CurrentReaderVersion reports as version
    /// zero.
    /// </summary>
    private int currentType = -1;

    internal XnbContentReader(XnbFile file, XnbReaderRegistry registry)
    {
        // When the memory is backed by an array, the stream wraps that array in place; only other
        // memory is copied. The stream is read-only, so a type reader cannot alter the file's
        // bytes.
        var objectBytes = MemoryMarshal.TryGetArray(file.Objects, out var segment)
            ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false)
            : new MemoryStream(file.Objects.ToArray(), writable: false);
        reader = new BinaryReader(objectBytes, Encoding.UTF8);
        table = file.TypeReaders;
        this.registry = registry;
        resolved = new XnbTypeReaderFunc[table.Count];
        SharedResourceCount = file.SharedResourceCount;
    }

    /// <summary>The number of shared resources, which the object section's references index into.</summary>
    public int SharedResourceCount { get; }

    /// <summary>The unread bytes, the bound a count of <i>n</i> elements of at least one byte each must fit in.</summary>
    public long Remaining => reader.BaseStream.Length - reader.BaseStream.Position;

    /// <summary>
    /// The version of the type reader currently running. Zero outside a reader.
    /// </summary>
    public int CurrentReaderVersion => currentType < 0 ? 0 : table[currentType].Version;

    /// <summary>
    /// Reads one object: a 7-bit type id, zero for a null reference, followed by what that
    /// type's reader reads.
    /// </summary>
    /// <remarks>
    /// Objects nested deeper than <see cref="MaxDepth"/> are rejected, so a crafted file cannot
    /// overflow the stack.
    /// </remarks>
    public object? ReadObject()
    {
        var id = reader.Read7BitEncodedInt();
        if (id == 0) return null;
        // Ids are 1-based. The uint cast turns a negative id into a huge value, so one comparison
        // rejects both ends: a table of 3 accepts ids 1 to 3.
        if ((uint)(id - 1) >= table.Count)
            throw new InvalidDataException($"type id {id} outside the reader table of {table.Count}");
        // Checked before the reader runs, so at most MaxDepth reader calls are ever on the stack.
        if (depth >= MaxDepth)
            throw new InvalidDataException($"objects nested deeper than {MaxDepth}");
        var read = Resolve(id - 1);
        // Saved and restored in finally so that after a nested object returns, or throws,
        // CurrentReaderVersion again reports the enclosing reader.
        var saved = currentType;
        depth++;
        currentType = id - 1;
        try { return read(this); }
        finally { depth--; currentType = saved; }
    }

    /// <summary>
    /// Reads an object that must be a <typeparamref name="T" />, the XNB equivalent of a cast.
    /// </summary>
    public T? ReadObject<T>() where T : class
    {
        var value = ReadObject();
        if (value is null) return null;
        return value as T
            ?? throw new InvalidDataException($"expected {typeof(T).Name}, found {value.GetType().Name}");
    }

    /// <summary>
    /// Reads a <see cref="ContentRef{T}"/>: either an inline object with its own type-reader
    /// prefix, or a reference to a file loaded elsewhere.
    /// </summary>
    public ContentRef<T> ReadContentRef<T>() where T : class
    {
        var value = ReadObject();
        switch (value)
        {
            // The inline case is tested first, so when T is itself ExternalReference an external
            // reference comes back as inline.
            case T obj:
                return ContentRef<T>.FromInline(obj);
            case null:
                // A null reference yields the default ContentRef.
                return default;
            case ExternalReference reference:
                return ContentRef<T>.FromExternal(reference);
            default:
                throw new InvalidDataException($"expected {typeof(T).Name} or a reference, found {value!.GetType().Name}");
        }
    }

    /// <summary>A 7-bit shared resource id, zero for none.</summary>
    public SharedResourceRef? ReadSharedResourceRef()
    {
        var id = reader.Read7BitEncodedInt();
        if (id == 0) return null;
        // Same 1-based scheme as type ids: id 3 maps to shared resource index 2.
        if ((uint)(id - 1) >= SharedResourceCount)
            throw new InvalidDataException($"shared resource {id} outside the table of {SharedResourceCount}");
        return new SharedResourceRef(id - 1);
    }

    /// <summary>A reference to another file by relative path, an empty path for none.</summary>
    public ExternalReference? ReadExternalReference()
    {
        var relative = ReadString();
        return relative.Length == 0 ? null : new ExternalReference(relative);
    }

    /// <summary>
    /// A count prefix, rejected if <paramref name="minBytesPerItem"/> bytes per element could
    /// not fit in what is left; a corrupt file must not be able to make a reader reserve gigabytes.
    /// </summary>
    public int ReadCount(int minBytesPerItem)
    {
        // Read unsigned so a count of 2^31 or more is rejected instead of turning negative. The
        // product is taken in long so it cannot overflow, and a minBytesPerItem of zero or less
        // counts as one. For example, count 1000 at 12 bytes per item needs 12000 bytes left.
        var count = reader.ReadUInt32();
        if (count > int.MaxValue || (long)count * Math.Max(minBytesPerItem, 1) > Remaining)
            throw new InvalidDataException($"count {count} exceeds the remaining {Remaining} bytes");
        return (int)count;
    }

    /// <summary>A 32-bit count prefix and that many bytes.</summary>
    public byte[] ReadSizedBytes() => ReadBytes(ReadCount(1));

    /// <summary>Counted bytes, not past the end of the objects.</summary>
    public byte[] ReadBytes(int count)
    {
        // BinaryReader.ReadBytes returns a short array at the end of the stream instead of
        // throwing, so the bound is checked here to make truncation an error.
        if (count < 0 || count > Remaining)
            throw new InvalidDataException($"{count} bytes requested, {Remaining} left");
        return reader.ReadBytes(count);
    }

    /// <summary>A 7-bit length-prefixed UTF-8 string.</summary>
    public string ReadString() => reader.ReadString();

    /// <summary>A single UTF-8 encoded character.</summary>
    public Rune ReadUtf8Char()
    {
        Span<byte> buffer = stackalloc byte[4];
        buffer[0] = reader.ReadByte();
        int length;
        switch (buffer[0])
        {
            // Lead bytes 0x80 to 0xC1 (continuation bytes and overlong two-byte starts) and 0xF5
            // upward fall to the default case and are rejected.
            case < 128: length = 1; break;
            case >= 194 and < 224: length = 2; break;
            case >= 224 and < 240: length = 3; break;
            case >= 240 and < 245: length = 4; break;
            default:
                throw new InvalidDataException($"invalid UTF-8 lead byte 0x{buffer[0]:X2}");
        }
        for (var i = 1; i < length; i++)
        {
            buffer[i] = reader.ReadByte();
        }
        // The decoder also rejects bad continuation bytes, overlong three- and four-byte forms and
        // surrogates. Requiring consumed to equal length means no byte read here goes unused.
        if (Rune.DecodeFromUtf8(buffer[..length], out var rune, out var consumed) is not OperationStatus.Done
            || consumed != length)
            throw new InvalidDataException("invalid UTF-8 character");
        return rune;
    }

    /// <summary>A boolean byte, which must be 0 or 1.</summary>
    public bool ReadBoolean()
    {
        // Any byte other than 0 or 1 counts as corruption rather than as true.
        var value = reader.ReadByte();
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException($"boolean with value {value}"),
        };
    }

    /// <summary>A little-endian value as the content writer stores it.</summary>
    public byte ReadByte() => reader.ReadByte();

    /// <inheritdoc cref="ReadByte" />
    public sbyte ReadSByte() => reader.ReadSByte();

    /// <inheritdoc cref="ReadByte" />
    public short ReadInt16() => reader.ReadInt16();

    /// <inheritdoc cref="ReadByte" />
    public ushort ReadUInt16() => reader.ReadUInt16();

    /// <inheritdoc cref="ReadByte" />
    public long ReadInt64() => reader.ReadInt64();

    /// <inheritdoc cref="ReadByte" />
    public double ReadDouble() => reader.ReadDouble();

    /// <inheritdoc cref="ReadByte" />
    public Color ReadColor()
    {
        var b = reader.ReadByte();
        var g = reader.ReadByte();
        var r = reader.ReadByte();
        var a = reader.ReadByte();
        return new Color(r, g, b, a);
    }

    /// <inheritdoc cref="ReadByte" />
    public int ReadInt32() => reader.ReadInt32();

    /// <inheritdoc cref="ReadByte" />
    public uint ReadUInt32() => reader.ReadUInt32();

    /// <inheritdoc cref="ReadByte" />
    public float ReadSingle() => reader.ReadSingle();

    /// <inheritdoc cref="ReadByte" />
    public Vector2 ReadVector2() => new(ReadSingle(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public Vector4 ReadVector4() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public Matrix ReadMatrix() =>
        new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
            ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
            ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle(),
            ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public BoundingSphere ReadBoundingSphere() => new(ReadVector3(), ReadSingle());

    /// <inheritdoc cref="ReadByte" />
    public BoundingBox ReadBoundingBox() => new(ReadVector3(), ReadVector3());

    private XnbTypeReaderFunc Resolve(int index)
    {
        // Resolved lazily, so a table entry with no registered reader fails only when an object
        // actually uses its id.
        if (resolved[index] is { } known) return known;
        var key = table[index].Key;
        if (!registry.TryGet(key, out var read))
            throw new XnbUnsupportedReaderException(key);
        resolved[index] = read;
        return read;
    }
}
