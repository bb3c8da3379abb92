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
        VertexOffset = vertexOffset;
        InstanceFrequency = instanceFrequency;
    }

    /// <summary>The bound buffer.</summary>
    public VertexBuffer VertexBuffer { get; }

    /// <summary>The first vertex read.</summary>
    public int VertexOffset { get; }

    /// <summary>Instances per step of this stream (0: the stream steps per vertex).</summary>
    public int InstanceFrequency { get; }

    /// <summary>A buffer bound from its first vertex, once per vertex.</summary>
    public static implicit operator VertexBufferBinding(VertexBuffer buffer) => new(buffer);
}
