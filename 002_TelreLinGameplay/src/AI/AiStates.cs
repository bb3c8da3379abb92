/*
 * Keeps one shared instance of each AI state, reused by every agent, and a check for whether an
 * agent must break free.
 */
namespace TelreLin.Gameplay.AI;

public static class AiStates
{
    /// <summary>
    /// True only when the owner is entangled or gripped and the profile's break-free strength
    /// exceeds float.Epsilon, so a zero strength never triggers it.
    /// </summary>
    internal static bool MustBreakFree(Agent agent)
        => (agent.Owner.IsEntangled || agent.Owner.IsGripped) && agent.Profile.BreakFreeStrength > float.Epsilon;

    public static readonly IAiState Idle = new IdleAiState();
    public static readonly IAiState Attack = new AttackAiState();
    public static readonly IAiState Move = new MoveAiState();
    public static readonly IAiState Wander = new WanderAiState();
    public static readonly IAiState Panic = new PanicAiState();
    public static readonly IAiState BreakFree = new BreakFreeAiState();
}
