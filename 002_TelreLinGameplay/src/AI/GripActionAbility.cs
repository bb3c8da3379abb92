/*
 * Adds a single Confuse flag to the shared ability template fields.
 */
using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Record equality compares all five values, base ones included.
/// </summary>
public sealed record GripActionAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations,
    bool Confuse)
    : AbilityTemplate(Cooldown, Target, Desire, Animations);
