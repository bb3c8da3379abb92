using TelreLin.Gameplay.AI.Fuzzy;

namespace TelreLin.Gameplay.AI;

/// <summary>Melee weapon ability template.</summary>
public sealed record MeleeAbility(
    float               Cooldown,
    AbilityTarget       Target,
    FuzzyExpression     Desire,
    IReadOnlyList<string> Animations,
    float               MinRange,
    float               MaxRange,
    float               Arc,
    IReadOnlyList<int>  Weapons,
    bool                Rotate) : AbilityTemplate(Cooldown, Target, Desire, Animations);
