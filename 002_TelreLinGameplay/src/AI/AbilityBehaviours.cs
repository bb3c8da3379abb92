/*
 * The concrete NPC abilities live here, each a sealed NpcAbility over a typed template that
 * supplies its range, arc and desirability. NpcAbility.Execute calls each one's Act, and a true
 * result marks the ability busy. Desirability comes from FuzzyMath.DistanceExponential over the
 * template's range window, or is fixed at float.MinValue or float.MaxValue, and is used only when
 * the template has no Desire expression. Most Act methods pick an animation variant with Pick and
 * start it through PlayAttack. Block, jump, element steal and special abilities also drive the
 * agent or character directly.
 */
using System;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Physics;

namespace TelreLin.Gameplay.AI;

/// <summary>
/// The ability of an npc to attack the player.
/// </summary>
public sealed class MeleeBehaviour : NpcAbility
{
    public MeleeBehaviour(MeleeAbility template, int index)
        : base(template, index)
    {
    }

    /// <summary>
    /// The cast cannot fail because the constructor only accepts a MeleeAbility.
    /// </summary>
    private MeleeAbility Melee => (MeleeAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        // Scored from distance alone, and reached only when the ability is off cooldown, useful,
        // and its template has no Desire expression.
        return FuzzyMath.DistanceExponential(args.Distance, Melee.MinRange, Melee.MaxRange);
    }

    /// <summary>
    /// Melee is never chosen while the owner is gripping something.
    /// </summary>
    public override bool IsUseful(Agent agent) => !agent.Owner.IsGripping;

    public override float MinRange(Agent agent) => Melee.MinRange;

    public override float MaxRange(Agent agent) => Melee.MaxRange;

    public override float Arc(Agent agent) => Melee.Arc;

    protected override bool Act(Agent agent)
    {
        string file = this.Pick(agent);
        agent.Owner.PlayAttack(file, Melee.Rotate);
        return true;
    }
}

/// <summary>
/// Attacks the player from range.
/// </summary>
public sealed class RangedBehaviour : NpcAbility
{
    public RangedBehaviour(RangedAbility template, int index)
        : base(template, index)
    {
    }

    public RangedAbility Ranged => (RangedAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        return FuzzyMath.DistanceExponential(args.Distance, Ranged.MinRange, Ranged.MaxRange);
    }

    public override float MinRange(Agent agent) => Ranged.MinRange;

    public override float MaxRange(Agent agent) => Ranged.MaxRange;

    public override float Arc(Agent agent) => Ranged.Arc;

    protected override bool Act(Agent agent)
    {
        Character owner = agent.Owner;
        Entity? target = agent.CurrentTarget;
        // Act relies on a current target being set before Execute is called.
        Vector3 direction = target!.Position - owner.Position;
        // The owner turns along the unflattened direction, before it is shortened below.
        owner.Body.WantedDirection = direction;
        // The cosine shortens the vector as elevation rises: at 0 it is unchanged, at π/3 it is
        // halved. The query below is centred halfway along this shortened vector.
        direction *= MathF.Cos(Ranged.Elevation);
        if (owner.Manager?
            .Query(owner.Position + direction * 0.5f, Ranged.MaxRange, false, false)
            .OfType<Character>() is { } targets)
        {
            // Any other character sharing a faction bit with the owner and crossing the shot's
            // segment blocks the shot. Act then returns false, so Execute does not mark the
            // ability busy.
            foreach (Character other in targets)
            {
                if (!ReferenceEquals(other, owner)
                    && (other.Factions & owner.Factions) != 0
                    && other.SegmentIntersect(new Segment(owner.Position, direction), 0.75f))
                {
                    return false;
                }
            }
        }

        // Every weapon slot the template lists gets this ability and target as its aim before the
        // animation starts. Empty slots are skipped.
        foreach (int slot in Ranged.Weapons)
        {
            if (owner.HeldItem(slot) is { } item)
            {
                item.AimedBy = (Ranged, target);
            }
        }

        string file = this.Pick(agent);
        owner.PlayAttack(file, true);
        return true;
    }

    /// <summary>
    /// Unlike the base version, the radius ignores the target's radius, and the line of sight is
    /// tested as two segments.
    /// </summary>
    public override bool ChooseAttackAngle(Agent agent, out Vector3 offset)
    {
        offset = Vector3.Zero;
        if (agent.CurrentTarget is not { } target)
        {
            return false;
        }

        // The midpoint of the range window: a range of 4 to 10 gives 7.
        float radius = (Ranged.MinRange + Ranged.MaxRange) * 0.5f;
        Vector3 center = agent.Owner.Position - target.Position;
        center.Y = 0;
        // When the owner stands directly above or below the target, there is no outward direction
        // to rotate.
        if (center.LengthSquared() <= 1e-6f)
        {
            return false;
        }

        center = Vector3.Normalize(center) * radius;
        // With elevation 0 this is 0.5, at π/4 it is 0.25, and at π/2 it is 0.
        float maxLength = (1 - Ranged.Elevation / (MathF.PI / 2)) * 0.5f;
        for (int i = 0; i < 3; i++)
        {
            // The turn is within half a circle of the outward direction, so candidates stay on the
            // owner's side of the target.
            float angle = (float)agent.Owner.NextRandom() * MathF.PI - MathF.PI / 2;
            Vector3 offs = Vector3.Transform(
                center,
                Quaternion.CreateFromAxisAngle(Vector3.UnitY, angle)
            );
            PhysicsWorld world = agent.Owner.World;
            // Both casts must hit nothing: one runs outward from the target, the other runs inward
            // from the candidate spot, each for maxLength of the offset. At 0.5 together they
            // cover the whole line, while higher elevations leave its middle unchecked.
            if (!world.CastSegment(target.Position, target.Position + offs * maxLength, null, true).HasValue
                && !world.CastSegment(
                    target.Position + offs,
                    target.Position + offs - offs * maxLength,
                    null,
                    true
                ).HasValue)
            {
                offset = offs;
                return true;
            }
        }

        // After three blocked tries the method fails and the offset stays zero.
        return false;
    }
}

/// <summary>
/// The ability of an npc block an attack.
/// </summary>
public sealed class BlockBehaviour : NpcAbility
{
    public BlockBehaviour(BlockAbility template, int index)
        : base(template, index)
    {
    }

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        // The ability is never picked by its own score, only through a template Desire expression.
        return float.MinValue;
    }

    public override float MinRange(Agent agent) => 0;

    public override float MaxRange(Agent agent) => float.MaxValue;

    public override float Arc(Agent agent) => ((BlockAbility)Template).Arc;

    protected override bool Act(Agent agent)
    {
        // Execute lets BlockBehaviour act even with no animations, so this call alone can start
        // the block.
        agent.Block();
        return true;
    }
}

/// <summary>
/// The ability of an npc to do a dash attack.
/// </summary>
public sealed class DashBehaviour : NpcAbility
{
    public DashBehaviour(DashAbility template, int index)
        : base(template, index)
    {
    }

    private DashAbility Dash => (DashAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        return FuzzyMath.DistanceExponential(args.Distance, Dash.MinRange, Dash.MaxRange);
    }

    public override bool IsUseful(Agent agent) => !agent.Owner.IsGripping;

    public override float MinRange(Agent agent) => Dash.MinRange;

    public override float MaxRange(Agent agent) => Dash.MaxRange;

    public override float Arc(Agent agent) => Dash.Arc;

    protected override bool Act(Agent agent)
    {
        Character owner = agent.Owner;
        // Execute requires at least one animation for dashes, which keeps Pick from dividing by a
        // zero count. The two Pick calls draw separately, so attack and dash variants may differ.
        owner.NextAttackAnimation = this.Pick(agent);
        owner.AllowAttackRotate = false;
        owner.Dashing = true;
        owner.NextDashAnimation = Pick(agent);
        return true;
    }
}

/// <summary>
/// The ability of an npc to do a jump attack.
/// </summary>
public sealed class JumpBehaviour : NpcAbility
{
    public JumpBehaviour(JumpAbility template, int index)
        : base(template, index)
    {
    }

    private JumpAbility Jump => (JumpAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        // The score is the maximum against a player target and the minimum against anything else.
        return args.Target is Character { IsPlayer: true } ? float.MaxValue : float.MinValue;
    }

    public override float MinRange(Agent agent) => Jump.MinRange;

    public override float MaxRange(Agent agent) => Jump.MaxRange;

    public override float Arc(Agent agent) => Jump.Angle;

    /// <summary>
    /// Unlike the base check, this uses full 3D distance with no radii, compared in squares. A
    /// range of 3 to 8 accepts squared distances 9 through 64.
    /// </summary>
    public override bool InRange(Agent agent)
    {
        if (agent.CurrentTarget is not { } target)
        {
            return false;
        }

        float distance = Vector3.DistanceSquared(agent.Owner.Position, target.Position);
        float min = Jump.MinRange * Jump.MinRange;
        float max = Jump.MaxRange * Jump.MaxRange;
        return distance >= min && distance <= max;
    }

    protected override bool Act(Agent agent)
    {
        Entity target = agent.CurrentTarget!;
        Vector3 targetPosition = target.Position;
        // A moving target is led by half its velocity.
        if (target.Velocity.LengthSquared() > float.Epsilon)
        {
            targetPosition += target.Velocity * 0.5f;
        }

        Vector3 delta = targetPosition - agent.Owner.Position;
        float magnitude = delta.Length();
        // A target at the owner's position gives no direction and would divide by zero below.
        if (magnitude < float.Epsilon)
        {
            return false;
        }

        // The jump overshoots by 10% and is clamped to the range, with Min and Max tolerating a
        // swapped range. For a range of 3 to 8, distance 5 gives 5.5 and distance 9 gives 8.
        float realMagnitude = float.Clamp(
            magnitude * 1.1f,
            float.Min(Jump.MinRange, Jump.MaxRange),
            float.Max(Jump.MinRange, Jump.MaxRange)
        );
        // Execute marks the ability busy only if the jump itself starts.
        return agent.Owner.Jump(delta / magnitude * realMagnitude, Jump.Elevation);
    }
}

/// <summary>
/// The ability of an npc to steal elements from the player.
/// </summary>
public sealed class ElementStealBehaviour : NpcAbility
{
    public ElementStealBehaviour(ElementStealAbility template, int index)
        : base(template, index)
    {
    }

    private ElementStealAbility Steal => (ElementStealAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        return float.MinValue;
    }

    public override float MinRange(Agent agent) => 0;

    public override float MaxRange(Agent agent) => Steal.Range;

    /// <summary>
    /// An angle of 0 means the full circle.
    /// </summary>
    public override float Arc(Agent agent) => Steal.Angle == 0 ? MathF.Tau : Steal.Angle;

    public override Vector3 DesiredDirection(Agent agent) => agent.Owner.Body.Facing;

    /// <summary>
    /// Steal takes several calls. It returns false while the animation is queued or just started,
    /// and clears spells only once that animation is current.
    /// </summary>
    protected override bool Act(Agent agent)
    {
        Character owner = agent.Owner;
        if (Template.Animations.Count == 0)
        {
            return false;
        }

        string file = Template.Animations[0];
        if (owner.NextAttackAnimation == file)
        {
            return false;
        }

        // The animation is started here, and a later call finds it current and proceeds.
        if (owner.CurrentAnimation != file)
        {
            owner.PlayAttack(file, false);
            return false;
        }

        // With no angle, every non-allied character in range with queued spells is cleared.
        // Otherwise only the current target is cleared, whatever its faction.
        if (Steal.Angle == 0)
        {
            if (owner.Manager?.Query(owner.Position, Steal.Range, true, false) is { } query)
            {
                foreach (Character target in query.OfType<Character>())
                {
                    if (target.SpellQueue.Count > 0 && (target.Factions & owner.Factions) == 0)
                    {
                        target.ClearQueue();
                    }
                }
            }
        }
        else if (agent.CurrentTarget is Character player)
        {
            player.ClearQueue();
        }

        // The call reports success even when nothing was cleared.
        return true;
    }
}

/// <summary>
/// The ability of an npc to remove status effects from itself.
/// </summary>
public sealed class RemoveStatusBehaviour : NpcAbility
{
    public RemoveStatusBehaviour(RemoveStatusAbility template, int index)
        : base(template, index)
    {
    }

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        return float.MinValue;
    }

    public override bool IsUseful(Agent agent)
    {
        // The ability is not useful while one of its animations is already playing, so it is not
        // restarted mid-way.
        return !Template.Animations.Contains(agent.Owner.CurrentAnimation);
    }

    public override float MinRange(Agent agent) => 0;

    public override float MaxRange(Agent agent) => float.MaxValue;

    /// <summary>
    /// FacingTarget requires an angle below π, so only a target exactly behind fails.
    /// </summary>
    public override float Arc(Agent agent) => MathF.PI;

    public override Vector3 DesiredDirection(Agent agent) => agent.Owner.Body.Facing;

    protected override bool Act(Agent agent)
    {
        agent.Owner.PlayAttack(Pick(agent), false);
        return true;
    }
}

/// <summary>
/// The ability of an npc to fire a special ability.
/// </summary>
public sealed class SpecialAbilityBehaviour : NpcAbility
{
    public SpecialAbilityBehaviour(SpecialAbilityAbility template, int index)
        : base(template, index)
    {
    }

    private SpecialAbilityAbility Special => (SpecialAbilityAbility)Template;

    protected override float OwnDesirability(Agent agent, in FuzzyArguments args)
    {
        return FuzzyMath.DistanceExponential(args.Distance, Special.MinRange, Special.MaxRange);
    }

    public override bool IsUseful(Agent agent)
    {
        // The ability is not useful when the slot is empty or its special is not ready.
        return agent.Owner.HeldItem(Special.Weapon)?.IsSpecialReady ?? false;
    }

    public override float MinRange(Agent agent) => Special.MinRange;

    public override float MaxRange(Agent agent) => Special.MaxRange;

    public override float Arc(Agent agent) => Special.Angle;

    protected override bool Act(Agent agent)
    {
        // Execute lets this class act without animations, in which case the special fires
        // immediately. With animations, only the animation is started here.
        if (Template.Animations.Count == 0)
        {
            agent.Owner.UseSpecialAbility(Special.Weapon);
        }
        else
        {
            agent.Owner.PlayAttack(Pick(agent), false);
        }

        return true;
    }
}
