// The stand-in Magicka install's writer (see Program.cs): the effects under Shaders/, their
// pictures under EffectTextures/, and XNAnimation.dll.
using TelreLin.Content.Xna;
using TelreLin.Tests.Content;

namespace TelreLin.StandIn;

/// <summary>Writes the effects (Shaders/, EffectTextures/ and XNAnimation.dll).</summary>
/// <remarks>
/// Each effect declares the parameters and techniques its users in the engine check for, set and
/// select (by name, or by index where they count techniques), with names of the stand-in's own
/// where the engine only counts them. None holds a shader: the renderer is a stand-in.
/// </remarks>
internal static class Effects
{
    /// <summary>The camera and clock every effect of the scene shares, bound once a frame by name.</summary>
    private const string Camera =
        "shared float4x4 View, Projection, ViewProjection, InverseViewProjection; " +
        "shared float3 CameraPosition, EyeOfTheBeholder; shared float Time;";

    /// <summary>The screen-space text and sprite quads (GuiText, both as the menu's and the HUD's).</summary>
    private const string Text =
        "float4x4 TransformToScreen, Transform; float4 Color; bool TextureEnabled, VertexColorEnabled, ScaleToHDR; " +
        "texture Texture; float2 TextureScale, TextureOffset; float Saturation;";

    /// <summary>One layer of the deferred material, for layers 0 and 1.</summary>
    private static string Layer(int n) =>
        $"float3 DiffuseColor{n}; float SpecAmount{n}, SpecPower{n}, EmissiveAmount{n}, NormalPower{n}, Reflectiveness{n}; " +
        $"bool DiffuseTexture{n}AlphaDisabled, AlphaMask{n}Enabled, DiffuseTexture{n}Enabled, MaterialTexture{n}Enabled, NormalMap{n}Enabled; " +
        $"texture DiffuseTexture{n}, MaterialTexture{n}, NormalTexture{n};";

    /// <summary>The G-buffer's normal and depth as the light volumes read them.</summary>
    private const string Volume = "texture NormalMap, DepthMap; float2 HalfPixel; float4x4 World;";

    /// <summary>Bones the skinned effects take a palette of.</summary>
    private const int Bones = 80;

    /// <summary>Every effect under Shaders/: its parameters and its techniques.</summary>
    private static readonly (string Name, string Parameters, string[] Techniques)[] Shaders =
    [
        ("GuiText", Text, ["Text"]),
        ("GUIBasicEffect", Text, ["Text"]),
        ("TextBoxEffect", "float2 ScreenSize, Position, Size; float Scale, BorderSize; float4 Color; texture Texture;", ["Box"]),
        ("NotifierButtonEffect", "float2 ScreenSize, Position; float Width, Scale; float4 Color; texture Texture;", ["Button"]),

        ("RenderDeferredEffectWOVT",
            Camera + "float4x4 World; float Alpha, Sharpness, FresnelPower, Bloat; bool VertexColorEnabled, UseMaterialTextureForReflectiveness; " +
            "texture ReflectionMap;" + Layer(0) + Layer(1),
            ["SingleLayer", "DualLayer", "SingleLayerReflection", "DualLayerReflection", "Depth", "Shadow", "AdditiveFresnel"]),
        ("ClearEffect", "float2 DestinationDimensions;", ["Clear"]),
        ("RestoreDepthEffect", "texture SourceTexture0; float4 Color0, Color1; float2 DestinationDimensions;", ["Restore"]),
        ("DirectionalLightEffect",
            Camera + "texture SourceTexture0, SourceTexture1, SourceTexture3; float3 LightDirection, DiffuseColor, AmbientColor; " +
            "float SpecularAmount, ProjectedTextureIntensity, ShadowMapSize; bool ProjectedTextureEnabled; " +
            "float4x4 LightViewProjection; float3 SnappedGroundPosition; float2 DestinationDimensions;",
            ["WithShadows", "WithoutShadows"]),
        ("DeferredShadingEffect",
            Camera + "texture SourceTexture0, SourceTexture1, SourceTexture2, SourceTexture4; bool FogEnable; " +
            "float FogStart, FogEnd; float3 FogColor; float2 DestinationDimensions;",
            ["Shade"]),
        ("AdditiveEffect",
            Camera + "float4x4 World; float2 TextureScale, TextureOffset; float4 ColorTint; bool VertexColorEnabled, TextureEnabled; texture Texture;",
            ["Additive"]),
        ("SkinnedModelDeferredEffect",
            Camera + $"float4x4 Bones[{Bones}]; float RimLightGlow, RimLightPower, RimLightBias; float3 DiffuseColor, TintColor; " +
            "float EmissiveAmount, SpecularAmount, SpecularPower, Alpha, Damage, OverlayAlpha, FresnelPower; float4 Colorize; " +
            "bool UseSoftLightBlend, DamageMap0Enabled, DamageMap1Enabled, DiffuseMap0Enabled, DiffuseMap1Enabled, SpecularMapEnabled, NormalMapEnabled; " +
            "texture DiffuseMap0, DiffuseMap1, MaterialMap, NormalMap;",
            ["Default", "AlphaTested", "Highlight", "Depth", "Shadow", "Occluded"]),
        ("PointLightEffect",
            Camera + Volume + "texture ShadowMap; float3 LightPosition, DiffuseColor, AmbientColor; float LightRadius, SpecularAmount;",
            ["WithShadows", "WithoutShadows"]),
        ("SpotLightEffect",
            Camera + Volume + "texture ShadowMap; float ShadowMapSize; float4x4 LightViewProjection; " +
            "float3 LightPosition, LightDirection, DiffuseColor, AmbientColor; float LightRange, LightCutoffAngle, LightSharpness, SpecularAmount;",
            ["ShadowedAttenuated", "Attenuated", "ShadowedUnattenuated", "Unattenuated"]),
        ("RenderDeferredLiquidEffect",
            Camera + "float4x4 World; float WaveHeight, WaterReflectiveness, WaterEmissiveAmount, WaterSpecAmount, WaterSpecPower; " +
            "float2 WaveSpeed0, WaveSpeed1; float3 BottomColor, DeepBottomColor, IceColor; " +
            "float IceReflectiveness, IceSpecAmount, IceSpecPower; " +
            "texture ReflectionMap, BottomTexture, IceNormalMap, WaterNormalMap, IceDiffuseMap; " +
            "bool ReflectionMapEnabled, BottomTextureEnabled, IceNormalMapEnabled;",
            ["Water", "WaterReflection", "WaterDepth", "WaterShadow"]),
        ("LavaEffect",
            Camera + "float4x4 World; float MaskDistortion, LavaHotEmissiveAmount, LavaColdEmissiveAmount, LavaSpecAmount, LavaSpecPower, TempFrequency; " +
            "float2 Speed0, Speed1; float3 RockColor; float RockSpecAmount, RockSpecPower, RockEmissiveAmount, RockNormalPower; " +
            "texture ToneMap, TempMap, MaskMap, RockTexture, RockNormalMap; bool RockNormalMapEnabled;",
            ["Lava", "LavaDepth", "LavaShadow"]),
        ("SkyMapEffect", "texture SourceTexture0; float2 SourceDimensions, DestinationDimensions; float3 Color;", ["Sky"]),

        ("FilterEffect", "texture SourceTexture0; float Brightness, Contrast, Saturation; float2 DestinationDimensions;", ["Filter"]),
        ("BloomEffect",
            "texture SourceTexture0, SourceTexture1; float2 SourceDimensions, DestinationDimensions; float Threshold, Sigma, Multiplier;",
            ["HorizontalBlur", "VerticalBlur", "Combine", "DownSample"]),
        ("FadeTransitionEffect", "texture SourceTexture0; float4 Color; float FadeAmount; float2 DestinationDimensions;", ["Fade"]),
        ("ParticleEffect",
            "shared float4x4 View, Projection; float2 DestinationDimensions; texture DepthTexture; texture3D SpritesA, SpritesB, SpritesC, SpritesD;",
            ["Particles"]),

        ("CapsuleLight",
            Camera + Volume + "float Length, Radius; float3 Start, End, DiffuseColor, AmbientColor;",
            ["Capsule"]),
        ("ShieldEffect",
            "shared float4x4 View, Projection; shared float3 CameraPosition; shared float Time; " +
            "float4x4 World; float Thickness, MinDotProduct; float4 ColorTint; float4 DamagePoints[16]; " +
            "float2 TextureScale, Noise0Offset, Noise1Offset, Noise2Offset; float3 Direction; texture DepthMap, NormalMap;",
            ["Sphere", "Wall"]),
        ("SkinnedShieldEffect",
            Camera + $"texture ProjectionMap; float4x4 Bones[{Bones}]; float4 Color; float2 TextureScale, TextureOffset0, TextureOffset1, TextureOffset2; " +
            "float4x4 ProjectionMapMatrix0, ProjectionMapMatrix1, ProjectionMapMatrix2; float Bloat;",
            ["Bubble"]),
    ];

    /// <summary>The Tome book's skinned forward effect, which XNAnimation.dll holds rather than Shaders/.</summary>
    private static readonly (string Parameters, string[] Techniques) AnimatedModel =
    (
        "float4x4 View, Projection, ViewProjection, LightViewProjection; " +
        "float3 CameraPosition, LightPosition, LightAmbientColor, LightDiffuseColor, LightSpecularColor, DiffuseColor; " +
        $"float NormalPower0, ShadowMapScale, bloat, SpecularAmount, SpecularPower; float4x4 matBones[{Bones}]; " +
        "bool shadowMapEnabled, diffuseIsHDR, diffuseMap0Enabled, specularMapEnabled, normalMapEnabled; " +
        "texture diffuseMap0, specularMap0, normalMap0, shadowMap;",
        ["AnimatedModelNonDeffered", "AnimatedModelShadow"]
    );

    /// <summary>The particles' four sprite sheets, which the particle effect binds as volumes.</summary>
    private static readonly string[] Sheets = ["ParticlesA", "ParticlesB", "ParticlesC", "ParticlesD"];

    /// <summary>The spells' pictures: the beam and arcane disc sheets and the shields' noise.</summary>
    private static readonly string[] SpellPictures = ["Beams", "ArcaneDisc", "shield"];

    public static void Write(Install install)
    {
        foreach (var (name, parameters, techniques) in Shaders)
        {
            install.Write($"Shaders/{name}.xnb", EffectsFx.Xnb(parameters, techniques));
        }
        foreach (string sheet in Sheets)
        {
            install.Write($"EffectTextures/{sheet}.xnb", Volume1x1());
        }
        foreach (string picture in SpellPictures)
        {
            install.Write($"EffectTextures/{picture}.xnb", Install.Texture());
        }
        install.WriteBeside("XNAnimation.dll",
            EffectsAssembly.Write(EffectsFx.Effect(AnimatedModel.Parameters, AnimatedModel.Techniques)));
    }

    /// <summary>A blank volume texture XNB: one white Color texel, one level.</summary>
    private static byte[] Volume1x1()
    {
        var xnb = new XnbWriter();
        return xnb.Id(xnb.Reader("Microsoft.Xna.Framework.Content.Texture3DReader"))
            .Int((int)SurfaceFormatXna31.Color).Int(1).Int(1).Int(1).Int(1).Int(4).Bytes([0xFF, 0xFF, 0xFF, 0xFF])
            .Uncompressed();
    }
}
