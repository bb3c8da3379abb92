using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI;

/// <summary>Bends down and picks the target up — also every zombie's grip, start to finish.</summary>
public sealed class PickUpBehaviour(GripAbility template, int index) : NpcAbility(template, index)
{
    private GripAbility Grip => (GripAbility)Template;

    /// <summary>A character no heavier than the grip can lift.</summary>
    private bool Liftable(Entity target) =>
        target is Character character && character.Body.Body.Mass <= Grip.MaxWeight;

    protected override float OwnDesirability(Agent agent, in Fuzzy.FuzzyArguments args)
    {
        // A zombie grip skips a target that someone already holds.
        if (agent.Owner.IsGripping || !Liftable(args.Target) || (Grip.Zombie && args.Target is Character gripped && gripped.IsGripped))
            return float.MinValue;

        // A usable zombie grip always wins the weighing.
        if (Grip.Zombie)
            return float.MaxValue;

        // Nearer targets within range and slower ones score higher. A target moving at speed 1
        // adds nothing.
        return Fuzzy.FuzzyMath.DistanceExponential(args.Distance, Grip.MinRange, Grip.MaxRange)
            + (1f - ((Character)args.Target).Body.Movement.Length());
    }

    /// <summary>
    /// Liftable applies in both branches. A zombie already playing its pickup stays useful while
    /// gripping.
    /// </summary>
    public override bool IsUseful(Agent agent) =>
        (Grip.Zombie
            ? !agent.Owner.IsGripping || Template.Animations.Count > 0 && agent.Owner.IsPlaying(Template.Animations[0])
            : !agent.Owner.IsGripping && Liftable(agent.CurrentTarget)
                && agent.CurrentTarget is not Character { SelfShield: { IsActive: true, IsSolid: true } })
        && Liftable(agent.CurrentTarget);

    public override float MinRange(Agent agent) => Grip.MinRange;
    public override float MaxRange(Agent agent) => Grip.MaxRange;
    public override float Arc(Agent agent) => Grip.Angle;

    // Holding it already is locking the victim up — the walk in is over.
    public override bool InRange(Agent agent) => agent.Owner.IsGripping || base.InRange(agent);
    public override bool FacingTarget(Agent agent) => agent.Owner.IsGripping || base.FacingTarget(agent);

    protected override bool Act(Agent agent)
    {
        var owner = agent.Owner;
        var animations = Template.Animations;

        if (Grip.Zombie)
        {
            // Pickup, then hold; a pickup still playing without a grip waits.
            bool engaging = owner.IsPlaying(animations[0]);
            // The pickup is still playing but nothing is held yet, so the step reports no action.
            if (engaging && !owner.IsGripping)
                return false;

            // The drop animation is set only on the first call, before the pickup plays.
            if (!engaging)
                owner.DropAnimation = Grip.DropAnimation;
            // The first call plays the pickup; once it holds the victim, the hold at index 1, or
            // index 0 when there is only one animation.
            owner.PlayAttack(animations[engaging ? Math.Min(1, animations.Count - 1) : 0], allowRotate: false);
            return true;
        }

        // Set before the lift is played.
        owner.DropAnimation = Grip.DropAnimation;
        owner.PlayAttack(animations[0], allowRotate: false);

        // The second animation is what the grip does while held.
        if (animations.Count > 1)
            owner.DamageGripped(animations[1]);

        return true;
    }
}
