using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// Creeps round to the target's back and jumps on it: a grip that only works on someone facing
/// away, and that rides the victim once taken.
/// </summary>
public sealed class GripFromBehindBehaviour(GripAbility template, int index) : NpcAbility(template, index)
{
    /// <summary>How far round the target's back the agent must be: the cosine of 60° off its rear.</summary>
    public const float BehindCosine = 0.5f;

    private GripAbility Grip => (GripAbility)Template;

    /// <summary>A character no heavier than the grip can lift.</summary>
    private bool Liftable(Entity? target) =>
        target is Character character && character.Body.Body.Mass <= Grip.MaxWeight;

    /// <summary>Whether <paramref name="owner"/> stands behind <paramref name="victim"/>, flattened to the ground.</summary>
    private static bool Behind(Character owner, Character victim)
    {
        var toOwner = owner.Position - victim.Position;
        toOwner.Y = 0f;
        var facing = victim.Body.Facing;
        facing.Y = 0f;
        // On the same spot, or with no facing to measure from, nobody is behind anybody.
        if (toOwner.LengthSquared() < 1e-6f || facing.LengthSquared() < 1e-6f)
            return false;
        return Vector3.Dot(Vector3.Normalize(toOwner), -Vector3.Normalize(facing)) >= BehindCosine;
    }

    /// <summary>
    /// Nearer targets within range score higher, and a target already showing its back scores one
    /// more; a held or too heavy target is not wanted.
    /// </summary>
    protected override float OwnDesirability(Agent agent, in Fuzzy.FuzzyArguments args)
    {
        if (agent.Owner.IsGripping || !Liftable(args.Target) || args.Target is Character { IsGripped: true })
            return float.MinValue;
        var victim = (Character)args.Target;
        return Fuzzy.FuzzyMath.DistanceExponential(args.Distance, Grip.MinRange, Grip.MaxRange)
            + (Behind(agent.Owner, victim) ? 1f : 0f);
    }

    public override bool IsUseful(Agent agent) =>
        !agent.Owner.IsGripping && Liftable(agent.CurrentTarget)
        && agent.CurrentTarget is not Character { SelfShield: { IsActive: true, IsSolid: true } };

    public override float MinRange(Agent agent) => Grip.MinRange;
    public override float MaxRange(Agent agent) => Grip.MaxRange;
    public override float Arc(Agent agent) => Grip.Angle;

    /// <summary>The approach spot lies straight behind the target, at the middle of the range.</summary>
    public override bool ChooseAttackAngle(Agent agent, out Vector3 offset)
    {
        offset = Vector3.Zero;
        if (agent.CurrentTarget is not Character victim)
            return base.ChooseAttackAngle(agent, out offset);
        var back = -victim.Body.Facing;
        back.Y = 0f;
        if (back.LengthSquared() < 1e-6f)
            return false;
        offset = Vector3.Normalize(back) * ((Grip.MinRange + Grip.MaxRange) * 0.5f + victim.Radius);
        // The spot must be reachable in a straight line from the target, as for any attack angle.
        return agent.Owner.World.CastSegment(victim.Position, victim.Position + offset, null, true) is null;
    }

    /// <summary>In range only once the agent is at the target's back.</summary>
    public override bool InRange(Agent agent) =>
        base.InRange(agent) && agent.CurrentTarget is Character victim && Behind(agent.Owner, victim);

    /// <summary>
    /// Plays the grip's animation when it has one (its grip action takes hold); without one the
    /// agent climbs on at once, riding the victim, or holding it where it cannot stumble.
    /// </summary>
    protected override bool Act(Agent agent)
    {
        if (agent.CurrentTarget is not Character victim || !Behind(agent.Owner, victim))
            return false;
        var owner = agent.Owner;
        owner.DropAnimation = Grip.DropAnimation;
        if (Template.Animations.Count > 0)
        {
            owner.PlayAttack(Pick(agent), allowRotate: false);
            return true;
        }
        // Bone -1 rides on the victim's root; a tolerance of 0 takes the least break-free tolerance.
        // A ride needs the victim's stumble clip, so a victim without one is held instead.
        return owner.GripCharacter(victim, GripType.Ride, -1, 0) || owner.GripCharacter(victim, GripType.Hold, -1, 0);
    }
}
