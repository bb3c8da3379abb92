using TelreLin.Content.Xna;

namespace TelreLin.Content.PolygonHead;

/// <summary>
/// Two-layer deferred shading effect settings with an external reflection map reference.
/// </summary>
public sealed record RenderDeferredEffectContent(
    float Alpha,
    float Sharpness,
    bool VertexColorEnabled,
    bool UseMaterialTextureForReflectiveness,
    ExternalReference ReflectionMap,
    RenderDeferredLayer Layer0,
    RenderDeferredLayer Layer1);
