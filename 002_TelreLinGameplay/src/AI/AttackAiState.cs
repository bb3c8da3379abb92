using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI;

/// <summary>Fights the committed target, or gives up on it and puts the order back on top.</summary>
internal sealed class AttackAiState : IAiState
{
    public void Enter(Agent agent) { }

    /// <summary>
    /// Leaving the state stops any attack still running.
    /// </summary>
    public void Exit(Agent agent) =>
        agent.Owner.StopAttacking();

    public void Execute(Agent agent, float dt)
    {
        var owner = agent.Owner;

        if (AiStates.MustBreakFree(agent))
        {
            agent.PushState(AiStates.BreakFree);
            return;
        }

        if (agent.CurrentTarget is not { } target)
        {
            GiveUp(agent);
            return;
        }

        // The ability whose animation is still playing owns the avatar.
        if (agent.BusyAbility is { } busy)
        {
            // While an animation plays, the agent stands still so it does not walk out of the
            // swing. It still turns the way the ability wants.
            owner.Body.Movement = Vector3.Zero;
            owner.Body.WantedDirection = busy.DesiredDirection(agent);
            return;
        }

        // This uses the same 20 threshold as idle. A crowded agent drops the fight instead of
        // pushing through.
        if (agent.Avoidance().Length() > 20f)
        {
            GiveUp(agent);
            return;
        }

        // Keep the chosen ability unless it is no longer useful or the target has been held too long.
        var ability = agent.NextAbility;
        // A target held for over 1 second forces a fresh weighing, even when the current ability
        // still works.
        if (ability is null || !ability.IsUseful(agent) || agent.TargetAge > 1f)
        {
            var args = new Fuzzy.FuzzyArguments(owner, target, agent.AlertRadius);
            agent.ChooseAbility(args, out ability);
            agent.NextAbility = ability;
        }

        // An invisible target is dropped unless the template can see invisible. && binds tighter
        // than ||.
        if (ability is null || target.IsDead || (target is Character c && (c.HitPoints <= 0
            || c.IsInvisible && !owner.Template.CanSeeInvisible)))
        {
            owner.Body.Movement = Vector3.Zero;
            GiveUp(agent);
            return;
        }

        if (ability.InRange(agent))
        {
            owner.Body.Movement = Vector3.Zero;
            owner.Body.WantedDirection = ability.DesiredDirection(agent);

            // Turning happens this step. The ability fires only on a later step, once the facing
            // is within its arc.
            if (!ability.FacingTarget(agent))
                return;
            if (ability.Execute(agent))
            {
                agent.StartCooldown(ability);

                // Once the ability has fired, pick the next target.
                agent.ChooseTarget(out var next, out var nextAbility);
                // Re-choosing right after firing means the next step weighs targets afresh.
                agent.ChangeTarget(next, nextAbility);
            }
            else if (!owner.Attacking)
            {
                // Someone in the way: keep trying other angles.
                ability.ChooseAttackAngle(agent, out var offset);
                agent.WayPoint = offset;
                agent.PushState(AiStates.Move);
            }
        }
        else if (agent.Order == Order.Defend)
        {
            // A post only fights what comes to it.
            owner.Body.Movement = Vector3.Zero;
            GiveUp(agent);
        }
        else if (owner.Attacking || owner.Dashing)
        {
            // Committed to a charge — turn toward the target, never walk off it.
            owner.Body.Movement = Vector3.Zero;
            owner.Body.WantedDirection = ability.DesiredDirection(agent);
        }
        else if (ability.ChooseAttackAngle(agent, out var position))
        {
            // Out of reach: first resort is to get around, not give up.
            agent.WayPoint = position;
            agent.PushState(AiStates.Move);
        }
        else
        {
            owner.Body.Movement = Vector3.Zero;
            GiveUp(agent);
        }
    }

    /// <summary>Drops the current state; the state under it picks the order back up.</summary>
    private static void GiveUp(Agent agent)
    {
        agent.PopState();
        agent.ReleaseTarget();
    }
}
