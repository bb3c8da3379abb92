// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The layout of one vertex: its elements and its size in bytes (the stride).</summary>
public class VertexDeclaration : GraphicsResource
{
    /// <summary>A layout whose stride is where its furthest element ends.</summary>
    public VertexDeclaration(params VertexElement[] elements)
        : this(elements?.Select(e => e.Offset + e.Size).DefaultIfEmpty(0).Max() ?? 0, elements!)
    {
    }

    /// <summary>A layout with an explicit stride (room past the last element, or fields the shader skips).</summary>
    public VertexDeclaration(int vertexStride, params VertexElement[] elements) : base(null)
    {
        ArgumentNullException.ThrowIfNull(elements);
        if (elements.Length == 0)
            throw new ArgumentException("a vertex needs at least one element", nameof(elements));
        if (vertexStride <= 0)
            throw new ArgumentOutOfRangeException(nameof(vertexStride), "the stride must be positive");
        VertexStride = vertexStride;
    }

    /// <summary>The bytes of one vertex.</summary>
    public int VertexStride { get; }
}
