/*
 * Immutable records describe a point light's radius, colours, specular amount and variation
 * settings, and attach such a light to a named joint.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka
{
    public sealed record PointLightContent(
        float Radius,
        Vector3 DiffuseColor,
        Vector3 AmbientColor,
        float SpecularAmount,
        LightVariationType Variation,
        float VariationAmount,
        float VariationSpeed
    );

    public sealed record AttachedLightContent(
        string JointName,
        PointLightContent Light
    );
}
