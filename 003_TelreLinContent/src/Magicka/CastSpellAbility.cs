using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents an ability that allows casting a spell with specific movement and power characteristics.
/// </summary>
/// <param name="Cooldown">Cooldown of the ability in seconds.</param>
/// <param name="Target">Type of character this ability can target.</param>
/// <param name="Fuzzy">Dialog that player can use to cast this spell.</param>
/// <param name="Animations">Path to the animations that are to be performed when the ability is used.</param>
/// <param name="MinRange">Minimum range of the spell.</param>
/// <param name="MaxRange">Maximum range of the spell.</param>
/// <param name="Arc">Arc of the spell.</param>
/// <param name="ChantSpeed">Speed of chanting the spell. Affects how quickly the spell is cast.</param>
/// <param name="Power">Power of the spell.</param>
/// <param name="CastType">Behavior that defines what happens with the caster while the ability is cast.</param>
/// <param name="Elements">Elements that constitute this ability.</param>
public sealed record CastSpellAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Arc,
    float ChantSpeed,
    float Power,
    CastType CastType,
    IReadOnlyList<Elements> Elements) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
