namespace TelreLin.Gameplay.AI;

/// <summary>AI behaviour profile — immutable template.</summary>
public sealed record AiProfile(
    float AlertRadius,
    float GroupChase,
    float GroupSeparation,
    float GroupCohesion,
    float GroupAlignment,
    float GroupWander,
    float FriendlyAvoidance,
    float EnemyAvoidance,
    float SightAvoidance,
    float DangerAvoidance,
    float AngerWeight,
    float DistanceWeight,
    float HealthWeight,
    bool  Flocking,
    float BreakFreeStrength,
    IReadOnlyList<AbilityTemplate> Abilities)
{
    /// <summary>Default profile with no behaviours.</summary>
    public static AiProfile None { get; } = new(
        AlertRadius: 0, GroupChase: 0, GroupSeparation: 0,
        GroupCohesion: 0, GroupAlignment: 0, GroupWander: 0,
        FriendlyAvoidance: 0, EnemyAvoidance: 0, SightAvoidance: 0,
        DangerAvoidance: 0, AngerWeight: 0, DistanceWeight: 0,
        HealthWeight: 0, Flocking: false, BreakFreeStrength: 0,
        Abilities: Array.Empty<AbilityTemplate>());
}
