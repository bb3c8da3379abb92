using System.Numerics;
using TelreLin.Gameplay.AI.Fuzzy;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.AI;

/// <summary>An ability's runtime form: what it is worth to each agent and how the agent uses it.</summary>
public abstract class NpcAbility
{
    /// <param name="template">The shared template this instance reads its weighing and its properties from.</param>
    /// <param name="index">Position in the mind's ability collection, which is how cooldowns are kept.</param>
    protected NpcAbility(AbilityTemplate template, int index)
    {
        // A null template is rejected here, so Template is never null afterwards.
        Template = template ?? throw new ArgumentNullException(nameof(template));
        Index = index;
    }

    public AbilityTemplate Template { get; }

    /// <summary>Position in the mind's ability collection — how its cooldown is kept.</summary>
    public int Index { get; }

    /// <summary>The runtime ability for a template, from the template's own kind.</summary>
    public static NpcAbility For(AbilityTemplate template, int index) => template switch
    {
        CastSpellAbility spell => new CastSpellBehaviour(spell, index),
        MeleeAbility melee => new MeleeBehaviour(melee, index),
        RangedAbility ranged => new RangedBehaviour(ranged, index),
        BlockAbility block => new BlockBehaviour(block, index),
        DashAbility dash => new DashBehaviour(dash, index),
        JumpAbility jump => new JumpBehaviour(jump, index),
        ElementStealAbility steal => new ElementStealBehaviour(steal, index),
        RemoveStatusAbility remove => new RemoveStatusBehaviour(remove, index),
        SpecialAbilityAbility special => new SpecialAbilityBehaviour(special, index),
        GripAbility { FromBehind: true } grip => new GripFromBehindBehaviour(grip, index),
        GripAbility grip => new PickUpBehaviour(grip, index),
        ThrowGripAbility throws => new ThrowGripBehaviour(throws, index),
        GripActionAbility action => new GripActionBehaviour(action, index),
        _ => new PendingAbility(template, index),
    };

    /// <summary>The animation the avatar plays when a variant is picked at random.</summary>
    protected string Pick(Agent agent) =>
        Template.Animations[(int)(agent.Owner.NextRandom() * Template.Animations.Count) % Template.Animations.Count];

    /// <summary>What this ability is worth against the target, or a sentinel low value when it cannot be used now.</summary>
    public float Desirability(Agent agent, in FuzzyArguments args)
    {
        // Usefulness and cooldown are checked before any weight, so a template expression can
        // never revive a blocked ability.
        if (!IsUseful(agent, args) || agent.Cooldown(Index) > 0f)
            return float.MinValue;

        // When the template has a desire expression, it replaces the ability's own weighing
        // entirely.
        return Template.Desire is { } expression ? expression.Value(args) : OwnDesirability(agent, args);
    }

    /// <summary>Whether the ability can be used against the weighed target; by default the standing rule alone.</summary>
    protected virtual bool IsUseful(Agent agent, in FuzzyArguments args) => IsUseful(agent);

    /// <summary>Whether the ability can be used at all right now — each entry's own standing rule, on the self state alone.</summary>
    public virtual bool IsUseful(Agent agent) => true;

    /// <summary>Where to point the stick while positioning or waiting — at the target, flattened to the ground.</summary>
    public virtual Vector3 DesiredDirection(Agent agent)
    {
        // With no target, the difference is zero and the current facing is returned.
        var difference = agent.CurrentTarget?.Position - agent.Owner.Position ?? Vector3.Zero;
        difference.Y = 0f;
        return difference.LengthSquared() > 1e-12f ? Vector3.Normalize(difference) : agent.Owner.Body.Facing;
    }

    /// <summary>Picks a spot at weapon distance from the target with a clear line from it, into <paramref name="offset"/>.</summary>
    public virtual bool ChooseAttackAngle(Agent agent, out Vector3 offset)
    {
        offset = Vector3.Zero;
        if (agent.CurrentTarget is not { } target)
            return false;

        // Range min 2, max 6 and target radius 1 give a distance of 5.
        float distance = (MinRange(agent) + MaxRange(agent)) * 0.5f + target.Radius;
        var outward = agent.Owner.Position - target.Position;
        outward.Y = 0f;
        // An agent standing on the target's spot has no outward direction.
        if (outward.LengthSquared() <= 1e-6f)
            return false;

        outward = Vector3.Normalize(outward) * distance;
        for (int i = 0; i < 3; i++)
        {
            // The turn lies within ±π/2, so the spot stays on the agent's side of the target.
            float turn = (float)agent.Owner.NextRandom() * MathF.PI - MathF.PI * 0.5f;
            var candidate = Vector3.Transform(outward, Quaternion.CreateFromAxisAngle(Vector3.UnitY, turn));
            // The first of three tries with a clear segment from the target wins. The offset is
            // relative to the target's position.
            if (agent.Owner.World.CastSegment(target.Position, target.Position + candidate, null, true) is null)
            {
                offset = candidate;
                return true;
            }
        }

        // After three blocked tries, the offset is left at zero.
        return false;
    }

    /// <summary>Per-step upkeep while this ability is the chosen one — chanting spells, mostly.</summary>
    public virtual void Update(Agent agent, float dt)
    {
    }

    /// <summary>Starts the ability; <see langword="false"/> when it has nothing to act on now.</summary>
    public bool Execute(Agent agent)
    {
        // Only a few kinds act without an animation of their own.
        bool played = (Template.Animations.Count > 0
            || this is SpecialAbilityBehaviour or BlockBehaviour or JumpBehaviour or GripFromBehindBehaviour) && Act(agent);
        // BusyAbility is set only when Act did something. The attack state then holds the avatar
        // until the ability is no longer busy.
        if (played)
            agent.BusyAbility = this;
        return played;
    }

    /// <summary>Whether the target is within this ability's range window.</summary>
    public virtual bool InRange(Agent agent)
    {
        if (agent.CurrentTarget is not { } target)
            return false;

        // Max 3 with radii 0.5 and 1 gives a reach of 4.5. Min 2 with target radius 1 gives an
        // inner gap of 1, floored at 0.
        float reach = MaxRange(agent) + agent.Owner.Radius + target.Radius;
        float innerGap = MathF.Max(MinRange(agent) - target.Radius, 0f);
        // Positions are compared flattened and squared, so height is ignored and no square root is
        // needed.
        float distanceSquared = Vector3.DistanceSquared(agent.Owner.Position with { Y = 0 }, target.Position with { Y = 0 });
        return distanceSquared <= reach * reach && distanceSquared >= innerGap * innerGap;
    }

    /// <summary>Whether the agent is facing close enough to the target to strike.</summary>
    public virtual bool FacingTarget(Agent agent)
    {
        if (agent.CurrentTarget is not { } target)
            return false;

        var bearing = target.Position - agent.Owner.Position;
        bearing.Y = 0f;
        float distance = bearing.Length();
        // Standing on the target's spot counts as facing it.
        if (distance < 1e-6f)
            return true;

        // The clamp keeps rounding from pushing the dot product outside Acos's range, which would
        // give NaN.
        float angle = MathF.Acos(Math.Clamp(Vector3.Dot(agent.Owner.Body.Facing, bearing / distance), -1f, 1f));
        return angle < Arc(agent);
    }

    protected abstract float OwnDesirability(Agent agent, in FuzzyArguments args);
    public abstract float MinRange(Agent agent);
    public abstract float MaxRange(Agent agent);
    public abstract float Arc(Agent agent);

    /// <summary>The ability itself — animation, cast or block — returning whether it did something.</summary>
    protected abstract bool Act(Agent agent);
}

/// <summary>An ability whose script has not been ported, standing in for it on the NPCs that declare it.</summary>
internal sealed class PendingAbility(AbilityTemplate template, int index) : NpcAbility(template, index)
{
    /// <summary>
    /// Never useful, so Desirability always returns the sentinel and this ability is never
    /// preferred.
    /// </summary>
    protected override bool IsUseful(Agent agent, in FuzzyArguments args) => false;
    protected override float OwnDesirability(Agent agent, in FuzzyArguments args) => float.MinValue;

    public override float MinRange(Agent agent) => 0f;
    public override float MaxRange(Agent agent) => 0f;
    public override float Arc(Agent agent) => 0f;
    protected override bool Act(Agent agent) => false;
}

/// <summary>Chants a spell one element per step, and releases it once the avatar has the word in hand.</summary>
public class CastSpellBehaviour(CastSpellAbility template, int index) : NpcAbility(template, index)
{
    public CastSpellAbility Spell => (CastSpellAbility)Template;

    public override void Update(Agent agent, float dt)
    {
        var owner = agent.Owner;

        // Chant while the word is incomplete and the target is close enough.
        if (!ReferenceEquals(agent.BusyAbility, agent.NextAbility) && owner.CurrentSpell is null && agent.ChantCooldown < 0
            && owner.SpellQueue.Count < Spell.Elements.Count && !owner.Attacking
            && agent.CurrentTarget is { } target
            && Vector3.DistanceSquared(owner.Position, target.Position) <= Spell.MaxRange * Spell.MaxRange * 1.25f * 1.25f)
        {
            // Each conjure resets the chant cooldown, so at most one element is added per
            // ChantSpeed. Chanting starts within 1.25× max range: 8 gives 10.
            agent.ChantCooldown = Spell.ChantSpeed;

            // A weapon word is conjured whole; any other one element at a time.
            if (Spell.CastType == CastType.Weapon)
            {
                foreach (var element in Spell.Elements)
                    owner.Conjure(element);
            }
            else
            {
                // The queue length indexes the next element: with 2 queued, Elements[2] is
                // conjured. The condition keeps the index in range.
                owner.Conjure(Spell.Elements[owner.SpellQueue.Count]);
            }
        }
    }

    /// <summary>
    /// A spell aimed at its own caster keeps the current facing.
    /// </summary>
    public override Vector3 DesiredDirection(Agent agent) =>
        ReferenceEquals(agent.CurrentTarget, agent.Owner) ? agent.Owner.Body.Facing : base.DesiredDirection(agent);

    /// <summary>Whether the queued word is exactly this spell, so it can be reused rather than recast.</summary>
    public bool Matches(ElementQueue queue)
    {
        // Only the overlap is compared, so an empty or shorter queue that agrees so far matches.
        // Any shared element flag counts.
        int count = Math.Min(Spell.Elements.Count, queue.Count);
        for (int i = 0; i < count; i++)
        {
            if ((Spell.Elements[i] & queue.Entries[i].Element) == 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Its own weight is zero. A template expression, when set, takes over.
    /// </summary>
    protected override float OwnDesirability(Agent agent, in FuzzyArguments args) => 0f;

    public override float MinRange(Agent agent) => Spell.MinRange;
    public override float MaxRange(Agent agent) => Spell.MaxRange;
    public override float Arc(Agent agent) => Spell.Arc;

    protected override bool Act(Agent agent)
    {
        // Released once the whole word is queued and no attack is playing.
        var owner = agent.Owner;
        // Nothing is released while this ability is already busy, the word is short, or an attack
        // is playing.
        bool arming = !ReferenceEquals(agent.BusyAbility, agent.NextAbility)
            && owner.SpellQueue.Count >= Spell.Elements.Count && !owner.Attacking;
        if (!arming)
            return false;

        owner.SpellPower = Spell.Power;
        owner.CastType = Spell.CastType;
        // Releasing resets the chant cooldown, so the next word waits a full ChantSpeed.
        agent.ChantCooldown = Spell.ChantSpeed;
        owner.PlayAttack(Pick(agent), true);
        return true;
    }
}
