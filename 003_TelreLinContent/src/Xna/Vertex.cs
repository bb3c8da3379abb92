/*
 * Describes vertex layouts and holds raw vertex and index buffer bytes; the stride is derived from
 * element offsets and format sizes.
 */
namespace TelreLin.Content.Xna;

public sealed record VertexElementContent(
    int Stream,
    int Offset,
    VertexElementFormatXna31 Format,
    byte Method,
    VertexElementUsageXna31 Usage,
    int UsageIndex)
{
    /// <summary>
    /// Byte size per format, e.g. Vector3 is 12 and HalfVector4 is 8; any unlisted format throws.
    /// </summary>
    public int Size => Format switch
    {
        VertexElementFormatXna31.Single or VertexElementFormatXna31.Color or VertexElementFormatXna31.Byte4
            or VertexElementFormatXna31.Short2 or VertexElementFormatXna31.Rgba32 or VertexElementFormatXna31.NormalizedShort2
            or VertexElementFormatXna31.Rg32 or VertexElementFormatXna31.UInt101010 or VertexElementFormatXna31.Normalized101010
            or VertexElementFormatXna31.HalfVector2 => 4,
        VertexElementFormatXna31.Vector2 or VertexElementFormatXna31.Short4 or VertexElementFormatXna31.NormalizedShort4
            or VertexElementFormatXna31.Rgba64 or VertexElementFormatXna31.HalfVector4 => 8,
        VertexElementFormatXna31.Vector3 => 12,
        VertexElementFormatXna31.Vector4 => 16,
        _ => throw new InvalidDataException($"unknown vertex element format {(byte) Format}"),
    };
}

public sealed record VertexDeclarationContent(IReadOnlyList<VertexElementContent> Elements)
{
    /// <summary>
    /// Set once at construction as the furthest element end: a Vector3 at offset 0 and a Vector2 at
    /// offset 12 give 20. An empty list gives 0, since Max throws on empty input.
    /// </summary>
    public int Stride { get; } = Elements.Count is 0
        ? 0
        : Elements.Max(e => e.Offset + e.Size);
}

public sealed record VertexBufferContent(byte[] Data);

/// <summary>
/// Data holds the raw index bytes, and Is16Bit marks their width.
/// </summary>
public sealed record IndexBufferContent(bool Is16Bit, byte[] Data);
