/*
 * Describes a special ability with distance bounds, an angle and an integer Weapon, added to the
 * shared template fields.
 */
using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

public sealed record SpecialAbilityAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Angle,
    int Weapon) : AbilityTemplate(Cooldown, Target, Desire, Animations);
