/*
 * Maps water and lava materials onto effect techniques and parameters. Technique picks a technique
 * index for a material and a render pass, and References lists the textures a material names.
 * Apply writes World and Time and then every material value and texture, turning each reference
 * into a Texture through the caller's callback. Apply accepts only
 * RenderDeferredLiquidEffectContent and LavaEffectContent; References returns nothing for other
 * types, and Technique treats any non-lava object as water.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>Water and lava materials.</summary>
public static class LiquidMaterial
{
    /// <summary>
    /// Technique indices in the water effect; lava has its own shorter list on the next line.
    /// </summary>
    public const int Default = 0, Reflection = 1, Depth = 2, Shadow = 3;
    public const int LavaDefault = 0, LavaDepth = 1, LavaShadow = 2;

    /// <summary>
    /// Shadow and depth passes ignore the reflection map; for water in any other pass,
    /// hasReflectionMap chooses between Reflection (1) and Default (0).
    /// </summary>
    public static int Technique(object material, bool hasReflectionMap, OpaqueKind pass) => material switch
    {
        LavaEffectContent => pass switch { OpaqueKind.Shadow => LavaShadow, OpaqueKind.Depth => LavaDepth, _ => LavaDefault },
        _ => pass switch { OpaqueKind.Shadow => Shadow, OpaqueKind.Depth => Depth, _ => hasReflectionMap ? Reflection : Default },
    };

    /// <summary>
    /// OfType drops the null references, so a water material whose only texture is a reflection map
    /// yields a single item.
    /// </summary>
    public static IEnumerable<ExternalReference> References(object material) => (material switch
    {
        RenderDeferredLiquidEffectContent water => new ExternalReference?[] { water.ReflectionMap, water.BottomTexture,
            water.WaterNormalMap, water.IceDiffuseMap, water.IceNormalMap },
        LavaEffectContent lava => new ExternalReference?[] { lava.ToneMap, lava.TempMap, lava.MaskMap,
            lava.RockTexture, lava.RockNormalMap },
        _ => Array.Empty<ExternalReference?>(),
    }).OfType<ExternalReference>();

    /// <summary>Set the parameters of a water or lava material.</summary>
    public static void Apply(IEffectParameters effect, object material, Matrix world, float time,
        Func<ExternalReference, Texture> textures)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(textures);
        // World and Time are written before the type check, so they stay set even when the
        // material is rejected below.
        effect.SetValue("World", world);
        effect.SetValue("Time", time);
        switch (material)
        {
            case RenderDeferredLiquidEffectContent water:
                ApplyWater(effect, water, textures);
                break;
            case LavaEffectContent lava:
                ApplyLava(effect, lava, textures);
                break;
            default:
                // A null material also lands here and is reported as null.
                throw new ArgumentException("not a liquid: " + (material?.GetType().Name ?? "null"), nameof(material));
        }
    }

    private static void ApplyWater(IEffectParameters effect, RenderDeferredLiquidEffectContent water,
        Func<ExternalReference, Texture> textures)
    {
        effect.SetValue("WaveHeight", water.WaveHeight);
        effect.SetValue("WaveSpeed0", water.WaveSpeed0);
        effect.SetValue("WaveSpeed1", water.WaveSpeed1);
        effect.SetValue("WaterReflectiveness", water.WaterReflectiveness);
        effect.SetValue("BottomColor", water.BottomColor);
        effect.SetValue("DeepBottomColor", water.DeepBottomColor);
        effect.SetValue("WaterEmissiveAmount", water.WaterEmissiveAmount);
        effect.SetValue("WaterSpecAmount", water.WaterSpecAmount);
        effect.SetValue("WaterSpecPower", water.WaterSpecPower);
        effect.SetValue("IceReflectiveness", water.IceReflectiveness);
        effect.SetValue("IceColor", water.IceColor);
        effect.SetValue("IceSpecAmount", water.IceSpecAmount);
        effect.SetValue("IceSpecPower", water.IceSpecPower);
        // The callback receives whatever reference the material holds; each Enabled flag follows
        // from whether the callback returned a texture, not from the reference itself.
        Map(effect, "ReflectionMap", "ReflectionMapEnabled", textures(water.ReflectionMap!));
        Map(effect, "BottomTexture", "BottomTextureEnabled", textures(water.BottomTexture!));
        Map(effect, "IceNormalMap", "IceNormalMapEnabled", textures(water.IceNormalMap!));
        // These two maps have no Enabled flag and are set directly.
        effect.SetValue("WaterNormalMap", textures(water.WaterNormalMap!));
        effect.SetValue("IceDiffuseMap", textures(water.IceDiffuseMap!));
    }

    private static void ApplyLava(IEffectParameters effect, LavaEffectContent lava,
        Func<ExternalReference, Texture> textures)
    {
        effect.SetValue("MaskDistortion", lava.MaskDistortion);
        effect.SetValue("Speed0", lava.Speed0);
        effect.SetValue("Speed1", lava.Speed1);
        effect.SetValue("LavaHotEmissiveAmount", lava.LavaHotEmissiveAmount);
        effect.SetValue("LavaColdEmissiveAmount", lava.LavaColdEmissiveAmount);
        effect.SetValue("LavaSpecAmount", lava.LavaSpecAmount);
        effect.SetValue("LavaSpecPower", lava.LavaSpecPower);
        effect.SetValue("TempFrequency", lava.TempFrequency);
        effect.SetValue("RockColor", lava.RockColor);
        effect.SetValue("RockSpecAmount", lava.RockSpecAmount);
        effect.SetValue("RockSpecPower", lava.RockSpecPower);
        effect.SetValue("RockEmissiveAmount", lava.RockEmissiveAmount);
        effect.SetValue("RockNormalPower", lava.RockNormalPower);
        // Only the rock normal map gets an Enabled flag; the other four lava textures are set
        // directly.
        effect.SetValue("ToneMap", textures(lava.ToneMap!));
        effect.SetValue("TempMap", textures(lava.TempMap!));
        effect.SetValue("MaskMap", textures(lava.MaskMap!));
        effect.SetValue("RockTexture", textures(lava.RockTexture!));
        Map(effect, "RockNormalMap", "RockNormalMapEnabled", textures(lava.RockNormalMap!));
    }

    /// <summary>
    /// Writes the texture and a boolean that is true exactly when the texture is non-null.
    /// </summary>
    private static void Map(IEffectParameters effect, string name, string flag, Texture texture)
    {
        effect.SetValue(name, texture);
        effect.SetValue(flag, texture != null);
    }
}
