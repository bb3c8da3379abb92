using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents liquid mesh data for rendering.
/// </summary>
/// <param name="Effect">Liquid rendering effect.</param>
/// <param name="VertexBuffer">Vertex buffer containing liquid geometry.</param>
/// <param name="IndexBuffer">Index buffer for liquid primitives.</param>
/// <param name="Declaration">Vertex declaration format.</param>
/// <param name="VertexStride">Size in bytes of a single vertex.</param>
/// <param name="NumVertices">Total number of vertices.</param>
/// <param name="PrimitiveCount">Number of primitives to render.</param>
/// <param name="HasCollision">Whether the liquid has collision geometry.</param>
/// <param name="Freezable">Whether the liquid can be frozen.</param>
/// <param name="AutoFreeze">Whether the liquid automatically freezes.</param>
public sealed record LiquidContent(
    object Effect,
    VertexBufferContent VertexBuffer,
    IndexBufferContent IndexBuffer,
    VertexDeclarationContent Declaration,
    int VertexStride,
    int NumVertices,
    int PrimitiveCount,
    bool HasCollision,
    bool Freezable,
    bool AutoFreeze);
