// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A vertex buffer bound to a stream: where its vertices start, and how often it advances when instancing.</summary>
public readonly struct VertexBufferBinding
{
    /// <summary>A buffer read from its first vertex, once per vertex.</summary>
    public VertexBufferBinding(VertexBuffer vertexBuffer) : this(vertexBuffer, 0, 0)
    {
    }

    /// <summary>A buffer read from <paramref name="vertexOffset"/>, advancing once per <paramref name="instanceFrequency"/> instances (0: per vertex).</summary>
    public VertexBufferBinding(VertexBuffer vertexBuffer, int vertexOffset, int instanceFrequency)
    {
        ArgumentNullException.ThrowIfNull(vertexBuffer);
        if (vertexOffset < 0 || vertexOffset >= vertexBuffer.VertexCount)
            throw new ArgumentOutOfRangeException(nameof(vertexOffset));
        if (instanceFrequency < 0)
            throw new ArgumentOutOfRangeException(nameof(instanceFrequency));
        VertexBuffer = vertexBuffer;
    }

    /// <summary>The bound buffer.</summary>
    public VertexBuffer VertexBuffer { get; }
}
