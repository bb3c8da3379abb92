using System;
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// <see cref="AiStates.Wander"/> — a character with no enemy roams its order area.
/// Stepping outside the order area turns it back.
/// </summary>
internal sealed class WanderAiState : IAiState
{
    public void Enter(Agent agent)
    {
        // The first pause comes after 10 to 20 seconds of walking, for NextRandom in [0, 1).
        agent.WanderPause = 10 + (float)agent.Owner.NextRandom() * 10;
        agent.WanderTimer = 0;
        agent.WanderPaused = false;
    }

    public void Exit(Agent agent)
    {
    }

    public void Execute(Agent agent, float dt)
    {
        var owner = agent.Owner;

        // The order may have been replaced, or the character may have fallen off a ledge.
        if (!owner.Body.IsTouchingGround || agent.Order != Order.Wander)
        {
            agent.PopState();
            return;
        }

        var speed = Pace(agent, dt);
        // The heading drifts at most 30 radians per second either way; at dt 1/60 that is 0.5
        // radians a tick.
        agent.WanderAngle = Agent.WrapAngle(agent.WanderAngle + ((float)owner.NextRandom() - 0.5f) * 60f * dt);

        var here = owner.Position;
        here.Y = 0;
        // The facing weighs four times the wander angle's unit vector, so the angle only nudges
        // the heading.
        var way = owner.Body.Facing * 4f + new Vector3(MathF.Cos(agent.WanderAngle), 0, MathF.Sin(agent.WanderAngle));

        // Project the way onto the nav mesh; where the clamped point is still clear of the
        // body's radius, head for it instead.
        var point = agent.OnMesh(here + way, agent.MoveAbilities);
        point.Y = 0;
        if (Vector3.DistanceSquared(here, point) > owner.Radius * owner.Radius)
        {
            way = point - here;
        }

        // Keep to the order area.
        if (owner.Manager?.Places?.ClosestInArea(agent.TargetArea, here + way) is { } area)
        {
            area.Y = 0;
            // A closest point inside the body radius leaves no room to step, so the agent turns
            // around instead.
            if (Vector3.DistanceSquared(here, area) > owner.Radius * owner.Radius)
            {
                way = area - here;
            }
            else
            {
                // Turn around and carry on at the same stride.
                agent.WanderAngle = Agent.WrapAngle(agent.WanderAngle + MathF.PI);
                way = owner.Body.Facing * 1.5f +
                      new Vector3(MathF.Cos(agent.WanderAngle), 0, MathF.Sin(agent.WanderAngle));
            }
        }

        owner.Body.Movement = way.LengthSquared() > 1e-12f ? Vector3.Normalize(way) * speed : Vector3.Zero;
    }

    private static float Pace(Agent agent, float dt)
    {
        if (agent.WanderPaused)
        {
            // While paused, WanderTimer counts down instead of up.
            agent.WanderTimer -= dt;
            if (agent.WanderTimer <= 0) agent.WanderPaused = false;
            return 0;
        }

        agent.WanderTimer += dt;
        if (agent.WanderTimer >= agent.WanderPause)
        {
            // Pauses last 2 to 5 seconds. Walking then resumes counting toward the same
            // WanderPause set in Enter.
            agent.WanderTimer = 2 + 3 * (float)agent.Owner.NextRandom();
            agent.WanderPaused = true;
            return 0;
        }

        return agent.WanderSpeed;
    }
}
