using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI;

/// <summary>No command to follow: fight a spotted target, walk back to the agent's post or stand still.</summary>
internal sealed class IdleAiState : IAiState
{
    public const float FreezeLimit = 2f;

    public void Enter(Agent agent) { }
    public void Exit(Agent agent) { }

    public void Execute(Agent agent, float dt)
    {
        // Breaking free is checked before anything else, so an entangled or gripped agent does
        // nothing else this step.
        if (AiStates.MustBreakFree(agent))
        {
            agent.PushState(AiStates.BreakFree);
            return;
        }

        // Another agent stands on our path: step aside before standing still.
        if (agent.Order != Order.Defend)
        {
            var steer = agent.Avoidance();
            // Only steering longer than 20 counts as blocked. A weaker push leaves the agent where
            // it is.
            if (steer.Length() > 20f)
            {
                // The waypoint is the owner's position plus the steering. At (5,0,5) with steer
                // (25,0,0), it walks to (30,0,5).
                agent.WayPoint = agent.Owner.Position + steer;
                agent.PushState(AiStates.Move);
                return;
            }
        }

        // Defending a post, walking back to it comes before engaging a visible enemy.
        switch (agent.Order)
        {
            case Order.Attack:
                var minds = agent.Owner.Manager?.Minds;
                if (Engage(agent))
                {
                    minds?.ResetStuck();
                    return;
                }
                if (agent.Owner.SpellQueue.Count > 0)
                {
                    // The stuck timer grows with dt. With a queue and no target for over 2
                    // seconds, the queue is dropped.
                    if (minds != null && minds.Stuck(dt) > 2f)
                    {
                        // A queued word that has waited too long without a target is dropped.
                        minds.ResetStuck();
                        agent.Owner.ClearQueue();
                    }
                }
                else
                {
                    minds?.ResetStuck();
                }
                break;
            // When neither returns true, the step falls through to events and then to standing
            // still.
            case Order.Defend when BackToPost(agent) || Engage(agent):
                return;
            case Order.Wander:
                agent.PushState(AiStates.Wander);
                break;
            case Order.Panic:
                agent.PushState(AiStates.Panic);
                break;
        }

        // Events get the step before the agent stops. When one handles it, movement is left as
        // that event set it.
        if (agent.RunEvents(dt))
            return;

        agent.Owner.Body.Movement = Vector3.Zero;
    }

    private static bool Engage(Agent agent)
    {
        agent.ChooseTarget(out var target, out var ability);
        if (target == null)
            return false;

        agent.AddTarget(target, ability);
        agent.PushState(AiStates.Attack);
        return true;
    }

    /// <summary>Walks back to its post when it left the defended area.</summary>
    private static bool BackToPost(Agent agent)
    {
        var places = agent.Owner.Manager?.Places;
        if (places is null)
            return false;

        var position = agent.Owner.Position;
        // The closest point in the area is tried before the area's locator. A null spot is
        // skipped.
        foreach (var spot in new[] { places.ClosestInArea(agent.TargetArea, position), places.Locator(agent.TargetArea) })
        {
            if (spot is not { } place)
                continue;
            var here = position with { Y = 0 };
            // Positions are flattened, so a height difference alone never sends the agent back.
            // Squared distance under 1 means within 1 unit.
            if (Vector3.DistanceSquared(here, place with { Y = 0 }) < 1f)
                return false;

            agent.WayPoint = place;
            agent.PushState(AiStates.Move);
            return true;
        }

        return false;
    }
}
