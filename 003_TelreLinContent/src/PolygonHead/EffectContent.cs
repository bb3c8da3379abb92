/*
 * Immutable positional records holding per-effect parameter sets that combine plain numbers and
 * flags, XNA vector types and ExternalReference values.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.PolygonHead;

/// <summary>
/// Parameters fall into a lava group (distortion, two Speed vectors, emissive, specular and
/// TempFrequency terms, three map references) followed by a rock group with its own color, lighting
/// terms and two references.
/// </summary>
public sealed record LavaEffectContent(
    float MaskDistortion,
    Vector2 Speed0,
    Vector2 Speed1,
    float LavaHotEmissiveAmount,
    float LavaColdEmissiveAmount,
    float LavaSpecAmount,
    float LavaSpecPower,
    float TempFrequency,
    ExternalReference ToneMap,
    ExternalReference TempMap,
    ExternalReference MaskMap,
    Vector3 RockColor,
    float RockEmissiveAmount,
    float RockSpecAmount,
    float RockSpecPower,
    float RockNormalPower,
    ExternalReference RockTexture,
    ExternalReference RockNormalMap
);

/// <summary>
/// Record equality compares all four members, so Texture still counts when TextureEnabled is false.
/// </summary>
public sealed record AdditiveEffectContent(
    Vector3 ColorTint,
    bool VertexColorEnabled,
    bool TextureEnabled,
    ExternalReference Texture
);
