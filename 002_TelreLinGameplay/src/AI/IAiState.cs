namespace TelreLin.Gameplay.AI;

/// <summary>Trigger and behaviour of a NPC in battle.</summary>
public interface IAiState
{
    void Enter(Agent agent);

    /// <summary>
    /// dt is the elapsed time handed to each update of this state.
    /// </summary>
    void Execute(Agent agent, float dt);

    void Exit(Agent agent);
}
