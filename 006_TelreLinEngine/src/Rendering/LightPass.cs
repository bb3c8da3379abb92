/*
 * Accumulates the frame's lighting into the bound target by running the sun, the point lights and
 * the spot lights in that order. For each kind, the textures shared by all lights are set once,
 * then each light sets its own values and picks a technique. Points choose by whether LightShadows
 * has a map for them. Spots choose by map and attenuation. The class owns the sphere and cone
 * meshes and releases them in Dispose. The three effects are passed in and are not disposed here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

// Lighting: the sun is a fullscreen pass; point and spot lights draw unit sphere and
// cone volumes. Each light is blended onto what the earlier ones left in the buffer.
// Lights outside the view frustum are skipped entirely. When the camera is near or
// inside a light's reach, the volume draws its back faces so it still covers the lit region.
internal sealed class LightPass : System.IDisposable
{
    /// <summary>
    /// These are the technique indices for the sun and point effects, and the constructor requires
    /// at least two techniques in each.
    /// </summary>
    private const int WithShadows = 0;
    private const int WithoutShadows = 1;
    /// <summary>
    /// These are the spot effect's technique indices, chosen by shadow map presence and
    /// attenuation, so the spot effect needs at least four techniques.
    /// </summary>
    private const int SpotShadowedAttenuated = 0;
    private const int SpotAttenuated = 1;
    private const int SpotShadowedUnattenuated = 2;
    private const int SpotUnattenuated = 3;

    /// <summary>
    /// Each channel blends as src + dst × (1 − src), so overlapping lights brighten without passing
    /// 1 for inputs in 0..1. For example, 0.5 drawn over 0.5 gives 0.5 + 0.5 × 0.5 = 0.75.
    /// </summary>
    internal static readonly BlendState LightBlend = new()
    {
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.InverseSourceColor,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.InverseSourceColor,
    };

    /// <summary>
    /// These names are required on the sun effect. DrawSun sets the shadow-related ones only when a
    /// shadow is given.
    /// </summary>
    private static readonly string[] SunParameters =
    [
        "SourceTexture0", "SourceTexture1", "SourceTexture3", "LightDirection",
        "DiffuseColor", "AmbientColor", "SpecularAmount",
        "ProjectedTextureEnabled", "ProjectedTextureIntensity",
        "ShadowMapSize", "LightViewProjection", "SnappedGroundPosition",
    ];

    /// <summary>
    /// The half-pixel offset passed to the point and spot effects is always zero.
    /// </summary>
    private static readonly Vector2 NoHalfPixel = Vector2.Zero;

    private readonly GameEffect sun;
    private readonly GameEffect point;
    private readonly GameEffect spot;
    private readonly LightMesh sphere;
    private readonly LightMesh cone;

    public LightPass(GraphicsDevice device, GameEffect sun, GameEffect point, GameEffect spot)
    {
        // Validation runs before any mesh is created, so a bad effect throws without leaving GPU
        // buffers behind.
        if (sun.Effect.Techniques.Count <= WithoutShadows
            || point.Effect.Techniques.Count <= WithoutShadows
            || spot.Effect.Techniques.Count <= SpotUnattenuated)
        {
            throw new System.IO.InvalidDataException("the light effects do not have the expected techniques");
        }

        EffectChecks.Require(sun, SunParameters);
        EffectChecks.Require(point, nameof(ShaderParameters.ShadowMap));
        EffectChecks.Require(spot,
            nameof(ShaderParameters.ShadowMap),
            nameof(ShaderParameters.ShadowMapSize),
            nameof(ShaderParameters.LightViewProjection));

        this.sun = sun;
        this.point = point;
        this.spot = spot;
        sphere = new LightMesh(device, LightVolumes.Sphere());
        // If the cone fails, the already-built sphere is released, because a constructor that
        // throws gives the caller no object to dispose.
        try
        {
            cone = new LightMesh(device, LightVolumes.Cone());
        }
        catch
        {
            sphere.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a new three-element collection on each access.
    /// </summary>
    public System.Collections.Generic.IEnumerable<GameEffect> Effects => [sun, point, spot];

    public void Accumulate(GraphicsDevice device, FullscreenQuad quad, FrameLights lit,
        DeferredFrame frame, BoundingFrustum view, Texture2D normal, Texture2D depth,
        SunShadow shadow, LightShadows shadows)
    {
        // The point and spot passes set their own blend and depth-stencil states, so they do not
        // depend on the state the sun's quad draw leaves behind.
        DrawSun(device, quad, frame.Sun, normal, depth, shadow);
        DrawPointLights(device, lit.Points, view, frame.Globals.CameraPosition, normal, depth, shadows);
        DrawSpotLights(device, lit.Spots, view, frame.Globals.CameraPosition, normal, depth, shadows);
    }

    private void DrawSun(GraphicsDevice device, FullscreenQuad quad, DirectionalLighting light,
        Texture2D normal, Texture2D depth, SunShadow shadow)
    {
        var effect = new FnaEffectParameters(sun.Effect);
        effect.SetValue(nameof(ShaderParameters.SourceTexture0), normal);
        effect.SetValue(nameof(ShaderParameters.SourceTexture1), depth);
        effect.SetValue(nameof(ShaderParameters.LightDirection), light.Direction);
        effect.SetValue(nameof(ShaderParameters.DiffuseColor), light.Diffuse);
        effect.SetValue(nameof(ShaderParameters.AmbientColor), light.Ambient);
        effect.SetValue(nameof(ShaderParameters.SpecularAmount), light.Specular);
        effect.SetValue(nameof(ShaderParameters.ProjectedTextureEnabled), false);
        effect.SetValue(nameof(ShaderParameters.ProjectedTextureIntensity), 0f);
        // Without a shadow these parameters are not written, and the shadowless technique is
        // chosen below.
        if (shadow is not null)
        {
            effect.SetValue(nameof(ShaderParameters.SourceTexture3), shadow.Map);
            effect.SetValue(nameof(ShaderParameters.ShadowMapSize), shadow.Map.Width);
            effect.SetValue(nameof(ShaderParameters.LightViewProjection), shadow.View.LightViewProjection);
            effect.SetValue(nameof(ShaderParameters.SnappedGroundPosition), shadow.View.SnappedGround);
        }
        sun.Effect.CurrentTechnique = sun.Effect.Techniques[shadow is null
            ? WithoutShadows
            : WithShadows];
        quad.Draw(device, sun, LightBlend);
    }

    private void DrawPointLights(GraphicsDevice device, System.Collections.Generic.IReadOnlyList<PointLighting> lights,
        BoundingFrustum view, Vector3 camera, Texture2D normal, Texture2D depth, LightShadows shadows)
    {
        // Depth testing is off, so a volume lights every pixel it covers, and the per-light
        // culling decides which side of the mesh is rasterized.
        device.BlendState = LightBlend;
        device.DepthStencilState = DepthStencilState.None;
        // The normal, depth and half-pixel parameters are identical for every light, so they are
        // set once before the loop.
        var effect = new FnaEffectParameters(point.Effect);
        effect.SetValue(nameof(ShaderParameters.NormalMap), normal);
        effect.SetValue(nameof(ShaderParameters.DepthMap), depth);
        effect.SetValue(nameof(ShaderParameters.HalfPixel), NoHalfPixel);
        // Bound once, because every point light draws the same sphere and only the effect
        // parameters change per light.
        sphere.Bind(device);
        foreach (var l in lights)
        {
            // The light is tested as a sphere of its radius, so a light even partly inside the
            // view still draws.
            if (!view.Intersects(new BoundingSphere(l.Position, l.Radius)))
            {
                continue;
            }
            var map = shadows.For(l);
            // A light with no cube map from this frame's LightShadows.Draw uses the shadowless
            // technique.
            point.Effect.CurrentTechnique = point.Effect.Techniques[map is null
                ? WithoutShadows
                : WithShadows];
            effect.SetValue(nameof(ShaderParameters.ShadowMap), map);
            effect.SetValue(nameof(ShaderParameters.World), l.World);
            effect.SetValue(nameof(ShaderParameters.LightPosition), l.Position);
            effect.SetValue(nameof(ShaderParameters.LightRadius), l.Radius);
            effect.SetValue(nameof(ShaderParameters.DiffuseColor), l.Diffuse);
            effect.SetValue(nameof(ShaderParameters.AmbientColor), l.Ambient);
            effect.SetValue(nameof(ShaderParameters.SpecularAmount), l.Specular);
            // Example: with the camera 10 units from a light of radius 5, 10 < 5 + 12 holds, so
            // back faces are drawn.
            sphere.Draw(device, point.Effect, Cull(camera, l.Position, l.Radius));
        }

        // Each light's draw leaves its culling on the device, so this resets it to no culling for
        // whatever draws next.
        device.RasterizerState = RasterizerState.CullNone;
    }

    private void DrawSpotLights(GraphicsDevice device, System.Collections.Generic.IReadOnlyList<SpotLighting> lights,
        BoundingFrustum view, Vector3 camera, Texture2D normal, Texture2D depth, LightShadows shadows)
    {
        device.BlendState = LightBlend;
        device.DepthStencilState = DepthStencilState.None;
        var effect = new FnaEffectParameters(spot.Effect);
        effect.SetValue(nameof(ShaderParameters.NormalMap), normal);
        effect.SetValue(nameof(ShaderParameters.DepthMap), depth);
        effect.SetValue(nameof(ShaderParameters.HalfPixel), NoHalfPixel);
        cone.Bind(device);
        foreach (var l in lights)
        {
            // The light is culled as a sphere of radius Range around its position.
            if (!view.Intersects(new BoundingSphere(l.Position, l.Range)))
            {
                continue;
            }
            var map = shadows.For(l);
            // For example, a shadowed, attenuated light gives (false, true) and technique 0, while
            // an unshadowed, unattenuated one gives (true, false) and technique 3.
            spot.Effect.CurrentTechnique = spot.Effect.Techniques[(map is null, l.Attenuation) switch
            {
                (false, true) => SpotShadowedAttenuated,
                (true, true) => SpotAttenuated,
                (false, false) => SpotShadowedUnattenuated,
                (true, false) => SpotUnattenuated,
            }];
            // Shadow parameters are written only for shadowed lights.
            if (map is { } m)
            {
                effect.SetValue(nameof(ShaderParameters.ShadowMap), m.Map);
                effect.SetValue(nameof(ShaderParameters.ShadowMapSize), m.Map.Width);
                effect.SetValue(nameof(ShaderParameters.LightViewProjection), m.ViewProjection);
            }
            effect.SetValue(nameof(ShaderParameters.World), l.World);
            effect.SetValue(nameof(ShaderParameters.LightPosition), l.Position);
            effect.SetValue(nameof(ShaderParameters.LightDirection), l.Direction);
            effect.SetValue(nameof(ShaderParameters.LightRange), l.Range);
            effect.SetValue(nameof(ShaderParameters.LightCutoffAngle), l.Cutoff);
            effect.SetValue(nameof(ShaderParameters.LightSharpness), l.Sharpness);
            effect.SetValue(nameof(ShaderParameters.DiffuseColor), l.Diffuse);
            effect.SetValue(nameof(ShaderParameters.AmbientColor), l.Ambient);
            effect.SetValue(nameof(ShaderParameters.SpecularAmount), l.Specular);
            // Uses the same culling rule as point lights, with Range as the reach.
            cone.Draw(device, spot.Effect, Cull(camera, l.Position, l.Range));
        }

        device.RasterizerState = RasterizerState.CullNone;
    }

    // Within the light's reach (plus a margin for the near plane) keep back faces only,
    // outside keep front faces only.
    internal static RasterizerState Cull(Vector3 camera, Vector3 light, float reach)
    {
        // The comparison is strict, so a camera exactly at reach + NearMargin counts as outside
        // and keeps front faces.
        return Vector3.Distance(camera, light) < reach + NearMargin
            ? RasterizerState.CullClockwise
            : RasterizerState.CullCounterClockwise;
    }

    const float NearMargin = 12f;

    public void Dispose()
    {
        // Only the two meshes are released, because the effects belong to the caller.
        sphere.Dispose();
        cone.Dispose();
    }
}
