using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TelreLin.Content.XnAnimation;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// The shared step that writes a <see cref="SkinnedModelBasicEffectContent"/> material into a
/// skinned deferred pass, and the technique indices those passes choose from.
/// </summary>
public static class SkinnedDeferredMaterial
{
    /// <summary>
    /// <para><b>Default</b></para>
    /// <para>
    /// The opaque skinned geometry technique.
    /// </para>
    /// </summary>
    public const int Default = 0;

    /// <summary>
    /// <para><b>Depth</b></para>
    /// <para>
    /// The skinned depth technique.
    /// </para>
    /// </summary>
    public const int Depth = 3;

    /// <summary>
    /// <para><b>Shadow</b></para>
    /// <para>
    /// The skinned shadow technique.
    /// </para>
    /// </summary>
    public const int Shadow = 4;

    /// <summary>
    /// <para><b>Alpha</b></para>
    /// <para>
    /// The skinned alpha-tested technique.
    /// </para>
    /// </summary>
    public const int Alpha = 1;

    /// <summary>
    /// <para><b>Occluded</b></para>
    /// <para>
    /// The skinned occluded, alpha-tested technique.
    /// </para>
    /// </summary>
    public const int Occluded = 5;

    /// <summary>
    /// <para><b>AlphaTested</b></para>
    /// <para>
    /// The techniques whose cut the sampled diffuse alpha decides.
    /// </para>
    /// </summary>
    public static IReadOnlyList<int> AlphaTested { get; } = new[] { Alpha, Occluded };

    /// <summary>
    /// The <see cref="ExternalReference"/>s of the enabled maps that <see cref="Apply"/> resolves.
    /// </summary>
    public static IEnumerable<ExternalReference> References (SkinnedModelBasicEffectContent material)
    {
        ArgumentNullException.ThrowIfNull (material);
        // Disabled maps become null, and OfType drops them along with enabled maps that have no
        // external reference. The order follows the binds in Apply.
        return new ExternalReference?[]
        {
            material.DiffuseMap0Enabled ? material.DiffuseMap0.External : null,
            material.DiffuseMap1Enabled ? material.DiffuseMap1.External : null,
            material.SpecularMapEnabled ? material.SpecularMap.External : null,
            material.NormalMapEnabled ? material.NormalMap.External : null,
        }.OfType<ExternalReference>();
    }

    /// <summary>
    /// Write <paramref name="material"/> into <paramref name="effect"/>'s parameters, resolving
    /// textures through <paramref name="textures"/>. <c>Alpha</c> and <c>FresnelPower</c> are
    /// fixed at 1 and 4; a map that is disabled or does not resolve clears its flag.
    /// </summary>
    public static void Apply (IEffectParameters effect, SkinnedModelBasicEffectContent material,
        Func<ExternalReference?, Texture> textures)
    {
        ArgumentNullException.ThrowIfNull (effect);
        ArgumentNullException.ThrowIfNull (material);
        ArgumentNullException.ThrowIfNull (textures);
        // The values not taken from the material are written on every call, so a material never
        // inherits tint, damage or colorize from the one applied before it on shared parameters.
        effect.SetValue ("DiffuseColor", Vector3.One);
        effect.SetValue ("TintColor", Vector3.One);
        effect.SetValue ("EmissiveAmount", material.EmissiveAmount);
        effect.SetValue ("SpecularAmount", material.SpecularAmount);
        effect.SetValue ("SpecularPower", material.SpecularPower);
        effect.SetValue ("Alpha", 1f);
        effect.SetValue ("Damage", 0f);
        effect.SetValue ("OverlayAlpha", material.Diffuse1Alpha);
        effect.SetValue ("UseSoftLightBlend", material.UseSoftLightBlend);
        effect.SetValue ("FresnelPower", 4f);
        effect.SetValue ("Colorize", Vector4.Zero);
        effect.SetValue ("DamageMap0Enabled", false);
        effect.SetValue ("DamageMap1Enabled", false);
        bind ("DiffuseMap0", "DiffuseMap0Enabled", material.DiffuseMap0Enabled, material.DiffuseMap0);
        bind ("DiffuseMap1", "DiffuseMap1Enabled", material.DiffuseMap1Enabled, material.DiffuseMap1);
        // The specular map is bound to MaterialMap but flagged through SpecularMapEnabled.
        bind ("MaterialMap", "SpecularMapEnabled", material.SpecularMapEnabled, material.SpecularMap);
        bind ("NormalMap", "NormalMapEnabled", material.NormalMapEnabled, material.NormalMap);

        void bind (string name, string flag, bool enabled, ContentRef<Texture2DContent> map)
        {
            // The resolver is called only for enabled maps and may receive a null reference.
            // Returning null clears the flag.
            Texture? texture = enabled ? textures (map.External) : null;
            // The slot is written even when texture is null, and the flag below is derived from
            // the same value.
            effect.SetValue (name, texture!);
            effect.SetValue (flag, texture is not null);
        }
    }
}
