/*
 * Bundles force-field shading parameters with the buffers and vertex declaration used to draw its
 * geometry.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Stride and counts are stored as given, not derived from the buffers.
/// </summary>
public sealed record ForceFieldContent(
    Vector3 Color, float Width, float AlphaPower, float AlphaFalloffPower, float MaxRadius, float RippleDistortion,
    float MapDistortion, bool VertexColorEnabled, ExternalReference DisplacementMap, float Ttl,
    VertexBufferContent VertexBuffer, IndexBufferContent IndexBuffer, VertexDeclarationContent Declaration, int VertexStride, int NumVertices,
    int PrimitiveCount
);
