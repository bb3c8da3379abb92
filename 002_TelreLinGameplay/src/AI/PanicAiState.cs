using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.AI;

/// <summary>Runs until the panic burns out, wandering around — used for fear and for being stumbled.</summary>
internal sealed class PanicAiState : IAiState
{
    public void Enter(Agent agent) =>
        agent.WanderAngle = ((float)agent.Owner.NextRandom() - 0.5f) * MathF.Tau;

    public void Exit(Agent agent) => agent.Owner.Body.Movement = Vector3.Zero;

    public void Execute(Agent agent, float dt)
    {
        var owner = agent.Owner;

        if (!owner.IsPanicking && !owner.IsStumbling)
        {
            agent.PopState();
            return;
        }

        // A turn of its own that keeps changing a little every step. Mostly
        // forward, so it goes somewhere instead of spinning on the spot.
        agent.WanderAngle = Agent.WrapAngle(agent.WanderAngle + ((float)owner.NextRandom() - 0.5f) * 60f * dt);
        var heading = new Vector3(MathF.Cos(agent.WanderAngle), 0f, MathF.Sin(agent.WanderAngle));

        // With a unit facing, the 1.25 weight keeps the sum at least 0.25 long, so Normalize never
        // gets zero. RunBackward flips the facing term.
        var towards = owner.Body.Facing * (owner.Body.RunBackward ? -1.25f : 1.25f);
        owner.Body.Movement = Vector3.Normalize(towards + heading);
    }
}
