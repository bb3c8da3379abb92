/*
 * Describes a remove-status ability that adds no fields beyond the shared ability template.
 */
using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

public sealed record RemoveStatusAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations)
    : AbilityTemplate(Cooldown, Target, Desire, Animations);
