/*
 * Describes a throw-grip ability with distance bounds, an elevation and a list of damage entries,
 * added to the shared template fields.
 */
using System.Collections.Generic;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.AI;

public sealed record ThrowGripAbility(
    float Cooldown,
    AbilityTarget Target,
    FuzzyExpression Desire,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Elevation,
    IReadOnlyList<DamageEntry> Damages)
    : AbilityTemplate(Cooldown, Target, Desire, Animations);
