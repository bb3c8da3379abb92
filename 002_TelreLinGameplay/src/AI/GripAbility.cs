/*
 * Describes a grip ability as immutable record data extending the shared ability template.
 */
using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// The first four parameters are passed unchanged to AbilityTemplate.
/// </summary>
public sealed record GripAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Angle,
    float MaxWeight,
    string DropAnimation,
    bool FromBehind,
    bool Zombie)
    : AbilityTemplate(Cooldown, Target, Desire, Animations);
