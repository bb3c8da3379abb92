using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Gameplay.Spells.Effects;
using Barrier = TelreLin.Gameplay.Spells.Effects.Barrier;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// <see cref="AiStates.Move"/> — follows the navigation path toward
/// <see cref="Agent.Goal"/>, avoiding nearby threats and using jumps from the path.
/// </summary>
internal sealed class MoveAiState : IAiState
{
    public const float Replan = 1f;
    public const float ReplanMoving = 0.333f;

    public void Enter(Agent agent)
    {
        // Only a leader plans a route. Followers keep an empty path and steer through Flock.
        agent.Path.Clear();
        agent.Leader = FindLeader(agent);
        agent.LeaderAge = 0;

        if (agent.IsLeader)
        {
            var nav = agent.Owner.Manager?.NavMesh;
            // Without a nav mesh the path stays empty, and Walk heads straight for the goal.
            nav?.FindPath(agent.Owner.Position, agent.Goal, agent.MoveAbilities, agent.Path);
        }
    }

    public void Exit(Agent agent) => agent.Path.Clear();

    public void Execute(Agent agent, float dt)
    {
        var owner = agent.Owner;
        var path = agent.Path;

        // Jumping or falling cancels walking.
        if (!owner.Body.IsTouchingGround)
        {
            agent.PopState();
            return;
        }

        var age = agent.StateAge;
        // The state pops after 1 second, or after 0.333 seconds when the next way-point carries
        // the Dynamic flag.
        if (path.Count > 0 && (path[0].Movement & NavMovement.Dynamic) != 0
            ? age >= Replan * ReplanMoving
            : age >= Replan)
        {
            agent.PopState();
            return;
        }

        var target = agent.CurrentTarget;
        if (target is not null && (target.IsDead || agent.NextAbility is not { } nextAbility || !nextAbility.IsUseful(agent)))
        {
            agent.PopState();
            return;
        }

        var here = owner.Position;
        here.Y = 0;
        var goal = agent.Goal;
        goal.Y = 0;
        // Distances are squared and flat, so 0.25 is half a unit and 3 * 3 is three units.
        var distance = Vector3.DistanceSquared(here, goal);
        // A leader that has a nav mesh but no path, and is still over three units out, found no
        // route and gives up the move.
        if (distance <= 0.25f ||
            (path.Count == 0 && distance > 3 * 3 && agent.IsLeader && owner.Manager?.NavMesh is not null))
        {
            agent.PopState();
            return;
        }

        Vector3 way;
        if (!agent.IsLeader)
        {
            if (Flock(agent, dt, goal) is { } flock) way = flock;
            else
            {
                agent.PopState();
                return;
            }
        }
        else if (Walk(agent, here, goal) is { } seek)
        {
            way = seek;
            if (Obstacle(agent, here, way)) return; // a spell blockade diverted us

            way *= 0.9f;
        }
        else
        {
            // Walk issued a jump, so movement is left as it was for this tick.
            return;
        }

        // The current AiEvent may scale this hop's speed.
        var events = agent.Events;
        if (events is not null && agent.EventIndex < events.Length &&
            events[agent.EventIndex] is MoveAiEvent moveEvent)
            way *= moveEvent.Speed;

        owner.Body.Movement = Shy(agent, way);
    }

    private static Agent? FindLeader(Agent agent)
    {
        var owner = agent.Owner;
        Agent? best = null;

        // This queries peers within a third of the alert radius. The last peer that passes every
        // check wins, not the nearest.
        foreach (var entity in owner.Manager?.Query(owner.Position, agent.AlertRadius * Replan * ReplanMoving, false, false) ?? Enumerable.Empty<Entity>())
        {
            if (entity is not Character peer || ReferenceEquals(peer, owner) || peer.IsPlayer) continue;
            if (peer.Mind is not { } peerAgent || peer.Template != owner.Template) continue;
            if (!ReferenceEquals(peerAgent.State, AiStates.Move) || !peerAgent.IsLeader ||
                !ReferenceEquals(peerAgent.CurrentTarget, agent.CurrentTarget)) continue;

            var dir = peer.Position - owner.Position;
            // Only peers in front of this agent's facing can lead it.
            if (Vector3.Dot(owner.Body.Facing, Vector3.Normalize(dir)) <= 0) continue;

            // Without a target both goals are spread points around one order position, so
            // agree on that instead.
            if (agent.CurrentTarget is not null ||
                Vector3.DistanceSquared(agent.WayPoint, peerAgent.WayPoint) <= Replan)
                best = peerAgent;
        }

        return best;
    }

    /// <summary>
    /// The direction to ride the leader's formation point, or <c>null</c> when it means to stop.
    /// </summary>
    private static Vector3? Flock(Agent agent, float dt, Vector3 goal)
    {
        var leader = agent.Leader!;
        // A leader that has left Move, or a LeaderAge over one, ends the follow.
        if (!ReferenceEquals(leader.State, AiStates.Move) || agent.LeaderAge > Replan) return null;

        var owner = agent.Owner;

        // Ride with every follower heading to the same point, so the formation stays together
        // rather than only this pairing moving.
        var followers = (owner.Manager?.Query(owner.Position, agent.AlertRadius * Replan * ReplanMoving, false, false) ?? Enumerable.Empty<Entity>())
            .OfType<Character>()
            .Where(character =>
            {
                if (ReferenceEquals(character, owner) || character.IsPlayer) return false;
                if (character.Mind is not { } peer || character.Template != owner.Template) return false;
                if (!ReferenceEquals(peer.CurrentTarget, agent.CurrentTarget)) return false;

                if (agent.CurrentTarget is not null) return true;

                // Position only: an aerial way-point keeps its height across a ground point.
                var where = peer.WayPoint;
                where.Y = 0;
                // The peer counts when its way-point is within one unit of this agent's flattened
                // goal.
                return Vector3.DistanceSquared(where, goal) <= Replan;
            })
            .ToList();

        // The stop is decided on the leader reaching its goal, not on standing at the point.
        if (Vector3.DistanceSquared(leader.Owner.Position, leader.Goal) <= Replan * 0.5f * 0.5f)
            return null;

        // This is reached only while the leader is over half a unit from its goal, measured in 3D
        // (0.5 squared is 0.25).
        return agent.FollowGroup(dt, followers);
    }

    /// <summary>The path's next way-point as a unit move direction, or <c>null</c> to stop this
    /// hop to jump.</summary>
    private static Vector3? Walk(Agent agent, Vector3 here, Vector3 goal)
    {
        var path = agent.Path;

        // No route findable: head the straight way and let obstacle steering push around.
        if (path.Count == 0) return Unit(goal - here);

        var to = path[0].Position;
        to.Y = 0;
        var far = path.Count > 1 ? path[1].Position : goal;
        far.Y = 0;

        // Way-points can be neighbours along one straight corridor; reaching the current one,
        // or being nearer the next one than it is, spends it.
        while (path.Count > 0 && (Vector3.DistanceSquared(here, to) <= 0.25f || Vector3.DistanceSquared(here, far) - Vector3.DistanceSquared(to, far) < 0))
        {
            // A way-point is spent within half a unit, or when the agent is nearer the following
            // point than the way-point is. For example, with the way-point 2 units from far and
            // the agent 1.5 units from it, the way-point is spent and the following point becomes
            // current.
            path.RemoveAt(0);
            if (path.Count > 1)
            {
                var from = far;
                far = path[1].Position;
                far.Y = 0;
                to = from;
            }
            else
            {
                // With one way-point left it stays current and the goal follows it; with none,
                // both points track the goal.
                to = path.Count == 1 ? far : goal;
                far = goal;
            }
        }

        var way = to - here;

        // Jump links on the path are taken toward the way-point.
        if (path.Count > 0 && path[0].Movement == NavMovement.Jump)
        {
            // The jump goes at 60 degrees along the raw offset. Returning null keeps Execute from
            // setting movement this tick.
            agent.Owner.Jump(way, MathF.PI / 3f);
            return null;
        }

        return Unit(way);
    }

    /// <summary>
    /// Re-targets this AI onto a solid barrier ahead of it, or a spell shield across its facing,
    /// and pushes an attack on it.
    /// </summary>
    private static bool Obstacle(Agent agent, Vector3 here, Vector3 way)
    {
        var owner = agent.Owner;
        // Only entities within four units are checked, in query order; the first qualifying
        // barrier or shield is attacked.
        foreach (var entity in owner.Manager?.Query(owner.Position, 4.0f, false, false) ?? new List<Entity>())
        {
            if (entity is Barrier barrier && barrier.IsSolid)
            {
                // Measured in the plane.
                var offset = barrier.Position - here;
                offset.Y = 0;
                // A zero offset is skipped before Normalize. With a unit way, a dot above 0.5
                // means within 60 degrees of it.
                if (offset.LengthSquared() <= 0 ||
                    Vector3.Dot(Vector3.Normalize(offset), way) <= 0.5f)
                    continue; // not ahead on this way

                // Already engaging a barrier: give up the move instead.
                if (agent.CurrentTarget is Barrier) { agent.PopState(); return true; }

                Assault(agent, barrier);
                return true;
            }

            if (entity is SpellShield shield && shield.SegmentIntersect(new Segment(here, owner.Body.Facing * 4.0f), 0.5f))
            {
                Assault(agent, shield);
                return true;
            }
        }

        return false;
    }

    private static void Assault(Agent agent, Entity obstacle)
    {
        agent.ChooseAbility(new FuzzyArguments(agent.Owner, obstacle, agent.AlertRadius), out var ability);
        agent.AddTarget(obstacle, ability!);
        agent.PushState(AiStates.Attack);
    }

    /// <summary>
    /// Shifts a planned move by the agent's avoidance, weighted by how head-on the way is, then
    /// clamps the result back onto the nav mesh.
    /// </summary>
    internal static Vector3 Shy(Agent agent, Vector3 way)
    {
        var avoidance = agent.Avoidance();
        var length = avoidance.LengthSquared();
        // Negligible avoidance returns the way untouched and skips the nav-mesh clamp.
        if (length <= 1e-6f) return way;

        // For a unit way, dot 1 gives weight 1, dot 0 gives 0.5, and dot -0.5 or less gives 0.
        var amount = Math.Clamp(Vector3.Dot(way, avoidance / MathF.Sqrt(length)) + 0.5f, 0, 1);
        way += avoidance * amount;

        // The avoidance can shove the way off the walkable surface, so re-clamp it through the nav mesh.
        var here = agent.Owner.Position;
        // The result is the flat offset to the clamped point, so it can be shorter than the
        // planned move.
        var there = agent.OnMesh(here + way, agent.MoveAbilities) - here;
        there.Y = 0;
        return there;
    }

    private static Vector3 Unit(Vector3 v) => v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.Zero;
}
