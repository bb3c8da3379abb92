/*
 * Immutable record of liquid-effect settings for deferred rendering: a shared reflection map, a
 * water group with two wave-speed vectors, and a separate ice group.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.PolygonHead;

/// <summary>
/// Water and ice each carry their own reflectiveness, emissive and specular values plus two texture
/// references.
/// </summary>
public sealed record RenderDeferredLiquidEffectContent(
    ExternalReference ReflectionMap,
    float WaveHeight,
    Vector2 WaveSpeed0,
    Vector2 WaveSpeed1,
    float WaterReflectiveness,
    Vector3 BottomColor,
    Vector3 DeepBottomColor,
    float WaterEmissiveAmount,
    float WaterSpecAmount,
    float WaterSpecPower,
    ExternalReference BottomTexture,
    ExternalReference WaterNormalMap,
    float IceReflectiveness,
    Vector3 IceColor,
    float IceEmissiveAmount,
    float IceSpecAmount,
    float IceSpecPower,
    ExternalReference IceDiffuseMap,
    ExternalReference IceNormalMap
);
