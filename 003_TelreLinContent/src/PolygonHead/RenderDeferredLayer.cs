/*
 * Immutable record of one deferred-rendering material layer: two flags, colour and lighting
 * scalars, and three external texture references.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.PolygonHead;

/// <summary>
/// Being a positional record, two layers are equal when each parameter compares equal.
/// </summary>
public sealed record RenderDeferredLayer(
    bool DiffuseTextureAlphaDisabled,
    bool AlphaMaskEnabled,
    Vector3 DiffuseColor,
    float SpecAmount,
    float SpecPower,
    float EmissiveAmount,
    float NormalPower,
    float Reflectiveness,
    ExternalReference DiffuseTexture,
    ExternalReference MaterialTexture,
    ExternalReference NormalTexture
);
