/*
 * Immutable records hold a model reference with its scale and tint, and bind an effect name to a
 * bone.
 */
using Microsoft.Xna.Framework;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka
{
    public sealed record ModelVariantContent(
        ExternalReference Model,
        float Scale,
        Vector3 Tint
    );

    public sealed record AttachedEffectContent(
        string Bone,
        string Effect
    );
}
