// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>One field of a vertex: where it sits in the vertex, its data format and what it means.</summary>
public struct VertexElement : IEquatable<VertexElement>
{
    /// <summary>An element at <paramref name="offset"/> bytes into the vertex.</summary>
    public VertexElement(int offset, VertexElementFormat elementFormat, VertexElementUsage elementUsage, int usageIndex)
    {
        Offset = offset;
        VertexElementFormat = elementFormat;
        VertexElementUsage = elementUsage;
        UsageIndex = usageIndex;
    }

    /// <summary>The byte offset within the vertex.</summary>
    public int Offset { get; set; }

    /// <summary>The data format.</summary>
    public VertexElementFormat VertexElementFormat { get; set; }

    /// <summary>What the shader reads it as.</summary>
    public VertexElementUsage VertexElementUsage { get; set; }

    /// <summary>Which of several elements of the same usage this is (TEXCOORD0, TEXCOORD1, ...).</summary>
    public int UsageIndex { get; set; }

    /// <summary>The bytes the element's format takes.</summary>
    internal readonly int Size => VertexElementFormat switch
    {
        VertexElementFormat.Vector2 or VertexElementFormat.Short4 or VertexElementFormat.NormalizedShort4
            or VertexElementFormat.HalfVector4 => 8,
        VertexElementFormat.Vector3 => 12,
        VertexElementFormat.Vector4 => 16,
        _ => 4,
    };

    /// <summary>Same offset, format, usage and index.</summary>
    public static bool operator ==(VertexElement a, VertexElement b) => a.Offset == b.Offset
        && a.VertexElementFormat == b.VertexElementFormat && a.VertexElementUsage == b.VertexElementUsage
        && a.UsageIndex == b.UsageIndex;

    /// <summary>Any field differs.</summary>
    public static bool operator !=(VertexElement a, VertexElement b) => !(a == b);

    /// <inheritdoc/>
    public readonly bool Equals(VertexElement other) => this == other;

    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is VertexElement other && this == other;

    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(Offset, VertexElementFormat, VertexElementUsage, UsageIndex);
}
