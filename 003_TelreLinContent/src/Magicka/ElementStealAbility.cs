using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an ability that allows the character to steal an element from a target.
/// </summary>
/// <param name="Cooldown">Cooldown of the ability in seconds.</param>
/// <param name="Target">Type of character this ability can target.</param>
/// <param name="Fuzzy">Dialog that player can use to cast this spell.</param>
/// <param name="Animations">Path to the animations that are to be performed when the ability is used.</param>
/// <param name="Range">Range of the element steal.</param>
/// <param name="Angle">Angle of the element steal.</param>
public sealed record ElementStealAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float Range,
    float Angle) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
