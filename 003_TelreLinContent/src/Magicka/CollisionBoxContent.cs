using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Describes an oriented collision box.
/// </summary>
public sealed record CollisionBoxContent(
    string Name,
    Vector3 Corner,
    Vector3 SideLengths,
    Quaternion Orientation);
