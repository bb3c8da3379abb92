/*
 * Bundles a character's AI tuning values into one immutable record.
 */
namespace TelreLin.Content.Magicka;

/// <summary>
/// Flocking is the sole flag; all other members are floats.
/// </summary>
public sealed record CharacterAiWeights(float AlertRadius, float GroupChase, float GroupSeparation, float GroupCohesion, float GroupAlignment, float GroupWander, float FriendlyAvoidance, float EnemyAvoidance, float SightAvoidance, float DangerAvoidance, float AngerWeight, float DistanceWeight, float HealthWeight, bool Flocking, float BreakFreeStrength);
