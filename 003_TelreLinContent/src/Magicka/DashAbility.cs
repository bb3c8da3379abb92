using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an ability that allows the character to dash in to or away from characters.
/// </summary>
/// <param name="Cooldown">Cooldown of the ability in seconds.</param>
/// <param name="Target">Type of character this ability can target.</param>
/// <param name="Fuzzy">Dialog that player can use to cast this spell.</param>
/// <param name="Animations">Path to the animations that are to be performed when the ability is used.</param>
/// <param name="MinRange">Minimum range of the dash.</param>
/// <param name="MaxRange">Maximum range of the dash.</param>
/// <param name="Arc">Arc of the dash.</param>
/// <param name="Vector">Vector of the dash.</param>
public sealed record DashAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Arc,
    Vector3 Vector) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
