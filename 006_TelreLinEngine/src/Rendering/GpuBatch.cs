using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TelreLin.Content.PolygonHead;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One draw: a mesh part <i>is</i> its whole spec.  There is no mesh half beside a draw half, because
/// the two never existed apart — they were always bolted together by whoever drew.  Built once, drawn
/// every frame.  The vertex and index buffers are GPU objects and live on the card, so this must be
/// <see cref="Dispose"/>d with them; the rest is a reference or a few floats.
/// </summary>
public sealed record GpuBatch(
    VertexBuffer Vertices,
    IndexBuffer Indices,
    int VertexCount,

    // The batch draws indices [StartIndex, StartIndex + PrimitiveCount * 3).
    int StartIndex,
    int PrimitiveCount,

    // what the part's verts are *in*. Lets the batcher cull its whole part at once.
    BoundingBox Bounds,
    Matrix World,
    object? Material,
    RenderDeferredEffectContent? Deferred,
    Texture2D? Diffuse,
    Vector3 DiffuseColor,
    bool Additive,
    bool Lit,
    // Only rode along for telemetry, which attributes every draw to the part it rendered.
    // Never consulted when rendering...
    int Part = -1)
    : IDisposable
{
    /// <summary>
    /// The hull of a liquid volume, pool or pond: everything one request put in.  -1 whenever the
    /// batch did not come from a volume, which is nearly always.
    /// </summary>
    public int Liquid { get; init; } = -1;

    /// <summary>
    /// The <i>same</i> vertices, re-uploaded in place that frame, for a part whose output moves.
    /// </summary>
    public DynamicVertexBuffer? Freeze { get; init; }

    /// <summary>
    /// The vertex streams of a mesh that carries its geometry in more than one buffer, or null.
    /// </summary>
    public VertexBufferBinding[]? Streams { get; init; }

    /// <summary>
    /// Which version the stream was built from, or -1 for a part that was never frozen.
    /// The caller only has to know whether the value it just computed is the one already
    /// there!
    /// </summary>
    public int FreezeVersion { get; set; } = -1;

    /// <summary>
    /// What was frozen: the stream's own <b>identity</b>.
    /// </summary>
    public object? FreezeSource { get; set; }

    /// <summary>
    /// Binds this draw's vertex data.  A skinned mesh carries its geometry as two streams
    /// - <see cref="Streams"/> - every other mesh leaves it as the one <see cref="Vertices"/>!
    /// </summary>
    public void Bind(GraphicsDevice device)
    {
        // Streams wins when it is set, and Vertices is then not bound at all. A multi-stream batch
        // must therefore put every stream it needs into the array, with array index i going to
        // stream slot i.
        if (Streams is VertexBufferBinding[] streams)
            device.SetVertexBuffers(streams);
        else
            device.SetVertexBuffer(Vertices);
    }

    /// <summary>
    /// A record's with-copy shares these same buffer references, so disposing either copy frees the
    /// other's GPU data. Dispose only once, after the last draw.
    /// </summary>
    public void Dispose()
    {
        Vertices.Dispose();
        Indices.Dispose();
        // Freeze is optional and null for a part whose output never moves.
        Freeze?.Dispose();
    }
}
