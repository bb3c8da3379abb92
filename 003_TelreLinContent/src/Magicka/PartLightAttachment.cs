/*
 * Immutable record pairing a light name with a local Matrix transform.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record PartLightAttachment(
    string LightName,
    Matrix LocalTransform);
