namespace TelreLin.Engine.Rendering;

/// <summary>
/// The parameter names the deferred light shaders declare, one constant each, so the light pass
/// names them through <c>nameof</c> and a misspelt name fails to compile rather than to draw.
/// Each constant's value is the parameter's name in the effect.
/// </summary>
public static class ShaderParameters
{
    /// <summary>The G-buffer's normal target, as the sun samples it.</summary>
    public const string SourceTexture0 = nameof(SourceTexture0);

    /// <summary>The G-buffer's depth target, as the sun samples it.</summary>
    public const string SourceTexture1 = nameof(SourceTexture1);

    /// <summary>The sun's shadow map.</summary>
    public const string SourceTexture3 = nameof(SourceTexture3);

    /// <summary>The G-buffer's normal target, as the point and spot lights sample it.</summary>
    public const string NormalMap = nameof(NormalMap);

    /// <summary>The G-buffer's depth target, as the point and spot lights sample it.</summary>
    public const string DepthMap = nameof(DepthMap);

    /// <summary>Half a texel's offset in screen space.</summary>
    public const string HalfPixel = nameof(HalfPixel);

    /// <summary>A point or spot light's shadow map.</summary>
    public const string ShadowMap = nameof(ShadowMap);

    /// <summary>The shadow map's side, in texels.</summary>
    public const string ShadowMapSize = nameof(ShadowMapSize);

    /// <summary>The light's view and projection the shadow map was drawn with.</summary>
    public const string LightViewProjection = nameof(LightViewProjection);

    /// <summary>The ground point the sun's shadow view is snapped to.</summary>
    public const string SnappedGroundPosition = nameof(SnappedGroundPosition);

    /// <summary>The light volume's world transform.</summary>
    public const string World = nameof(World);

    /// <summary>The direction the sun or a spot light shines in.</summary>
    public const string LightDirection = nameof(LightDirection);

    /// <summary>A point or spot light's position.</summary>
    public const string LightPosition = nameof(LightPosition);

    /// <summary>A point light's radius.</summary>
    public const string LightRadius = nameof(LightRadius);

    /// <summary>A spot light's reach.</summary>
    public const string LightRange = nameof(LightRange);

    /// <summary>A spot light's cone half-angle.</summary>
    public const string LightCutoffAngle = nameof(LightCutoffAngle);

    /// <summary>How sharply a spot light's cone edge falls off.</summary>
    public const string LightSharpness = nameof(LightSharpness);

    /// <summary>The light's diffuse colour.</summary>
    public const string DiffuseColor = nameof(DiffuseColor);

    /// <summary>The light's ambient colour.</summary>
    public const string AmbientColor = nameof(AmbientColor);

    /// <summary>The light's specular amount.</summary>
    public const string SpecularAmount = nameof(SpecularAmount);

    /// <summary>Whether the sun projects a texture.</summary>
    public const string ProjectedTextureEnabled = nameof(ProjectedTextureEnabled);

    /// <summary>How strongly the projected texture shows.</summary>
    public const string ProjectedTextureIntensity = nameof(ProjectedTextureIntensity);
}
