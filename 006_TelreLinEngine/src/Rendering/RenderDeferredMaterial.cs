/*
 * Chooses the technique and sets the effect parameters for the layered deferred material, which
 * has up to two layers. Technique derives its index from whether a reflection map is in use and
 * whether the second layer has a diffuse texture. Apply writes the shared values and then calls
 * Layer for layers 0 and 1, whose parameter names end in the layer number. StandIn builds a
 * single-layer material from one texture and one colour.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.PolygonHead;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>Techniques and parameters of the layered deferred material.</summary>
public static class RenderDeferredMaterial
{
    /// <summary>
    /// Technique indices in the deferred effect; Technique returns only the first four, and the
    /// last three are never chosen by it.
    /// </summary>
    public const int SingleLayer = 0, DualLayer = 1, SingleLayerReflection = 2, DualLayerReflection = 3;
    public const int Depth = 4, Shadow = 5, AdditiveFresnel = 6;

    public static int Technique(RenderDeferredEffectContent material, bool hasReflectionMap)
    {
        ArgumentNullException.ThrowIfNull(material);
        // A second layer counts only when it has a diffuse texture; a Layer1 without one still
        // gives a single-layer technique.
        bool dual = material.Layer1?.DiffuseTexture is not null;
        // Without a reflection map the result is 1 for dual and 0 for single; with one it is 2 for
        // single and 3 for dual.
        return !hasReflectionMap ? dual ? DualLayer : SingleLayer
            : !dual ? SingleLayerReflection : DualLayerReflection;
    }

    /// <summary>Set every parameter the technique reads.</summary>
    public static void Apply(IEffectParameters effect, Matrix world, RenderDeferredEffectContent material,
        Func<ExternalReference, Texture> textures)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(textures);
        effect.SetValue("World", world);
        effect.SetValue("Alpha", material.Alpha);
        effect.SetValue("Sharpness", material.Sharpness);
        effect.SetValue("VertexColorEnabled", material.VertexColorEnabled);
        effect.SetValue("UseMaterialTextureForReflectiveness", material.UseMaterialTextureForReflectiveness);
        // Unlike the layer textures, this reference is passed to the callback even when it is
        // absent.
        effect.SetValue("ReflectionMap", textures(material.ReflectionMap!));
        Layer(effect, 0, material.Layer0, textures);
        Layer(effect, 1, material.Layer1, textures);
    }

    /// <summary>A single layer material with the given diffuse texture and colour.</summary>
    public static RenderDeferredEffectContent StandIn(ExternalReference diffuse, Vector3 diffuseColor)
        => new(1, 0, false, false, null,
            new RenderDeferredLayer(false, false, diffuseColor, 0f, 0f, 0f, 0f, 0f, diffuse, null, null),
            null);

    /// <summary>
    /// Writes every per-layer parameter, suffixed with n, even when the layer is null, using zero
    /// or false, so a missing layer leaves no parameter unwritten.
    /// </summary>
    private static void Layer(IEffectParameters effect, int n, RenderDeferredLayer? layer,
        Func<ExternalReference, Texture> textures)
    {
        effect.SetValue($"DiffuseColor{n}", layer?.DiffuseColor ?? Vector3.Zero);
        effect.SetValue($"SpecAmount{n}", layer?.SpecAmount ?? 0f);
        effect.SetValue($"SpecPower{n}", layer?.SpecPower ?? 0f);
        effect.SetValue($"EmissiveAmount{n}", layer?.EmissiveAmount ?? 0f);
        effect.SetValue($"NormalPower{n}", layer?.NormalPower ?? 0f);
        effect.SetValue($"Reflectiveness{n}", layer?.Reflectiveness ?? 0f);
        effect.SetValue($"DiffuseTexture{n}AlphaDisabled", layer?.DiffuseTextureAlphaDisabled ?? false);
        effect.SetValue($"AlphaMask{n}Enabled", layer?.AlphaMaskEnabled ?? false);
        Map($"DiffuseTexture{n}", $"DiffuseTexture{n}Enabled", layer?.DiffuseTexture);
        Map($"MaterialTexture{n}", $"MaterialTexture{n}Enabled", layer?.MaterialTexture);
        // The flag for the normal texture is named NormalMap, not NormalTexture.
        Map($"NormalTexture{n}", $"NormalMap{n}Enabled", layer?.NormalTexture);

        // Calls the callback only for a non-null reference; a missing one sets a null texture and
        // a false flag.
        void Map(string name, string flag, ExternalReference? reference)
        {
            var texture = reference is null ? null : textures(reference);
            effect.SetValue(name, texture);
            effect.SetValue(flag, texture != null);
        }
    }
}
