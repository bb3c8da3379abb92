using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Element-steal settings; Range and Angle add to the shared cooldown, target, desire and
/// animations.
/// </summary>
public sealed record ElementStealAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations,
    /// <summary>The maximal distance on which element stealing works.</summary>
    float Range,
    /// <summary>The angle in which element stealing works</summary>
    float Angle) : AbilityTemplate(Cooldown, Target, Desire, Animations);
