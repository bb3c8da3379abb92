namespace TelreLin.Gameplay.AI;

/// <summary>Shakes off entanglement and grips; the state under it picks back up.</summary>
internal sealed class BreakFreeAiState : IAiState
{
    public void Enter(Agent agent) { }
    public void Exit(Agent agent) { }

    public void Execute(Agent agent, float dt)
    {
        agent.Owner.BreakFree();

        // The state pops only when both entanglement and grip are gone. Otherwise it tries again
        // next step.
        if (!agent.Owner.IsEntangled && !agent.Owner.IsGripped)
            agent.PopState();
    }
}
