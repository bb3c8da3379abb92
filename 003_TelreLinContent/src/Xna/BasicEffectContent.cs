/*
 * Holds a basic effect material's texture reference, colours, specular power, alpha and
 * vertex-colour flag.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Xna;

public sealed record BasicEffectContent(
    ExternalReference? Texture,
    Vector3 DiffuseColor,
    Vector3 EmissiveColor,
    Vector3 SpecularColor,
    float SpecularPower,
    float Alpha,
    bool VertexColorEnabled);
