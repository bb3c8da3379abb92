using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Content for the Damage grip.
/// </summary>
/// <param name="Cooldown">Cooldown of the ability in seconds.</param>
/// <param name="Target">Type of character this ability can target.</param>
/// <param name="Fuzzy">Dialog that player can use to cast this spell.</param>
/// <param name="Animations">Path to the animations that are to be performed when the ability is used.</param>
public sealed record DamageGripAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
