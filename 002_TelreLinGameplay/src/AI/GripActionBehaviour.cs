/*
 * An ability for an NPC that is already gripping someone. It is scored, kept while useful, and
 * when run it either plays an attack or damages the gripped character, depending on the template's
 * Confuse flag.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.AI;

/// <summary>Works on what the grip is holding — confusing it or damaging it, per the template.</summary>
public sealed class GripActionBehaviour(GripActionAbility template, int index) : NpcAbility(template, index)
{
    private bool Confuse => ((GripActionAbility)Template).Confuse;

    /// <summary>
    /// Damage mode scores lower as grip damage builds up: with HitTolerance 10, an accumulation of
    /// 2.5 gives (1 - 0.5) * 2 = 1, and 5 gives 0.
    /// </summary>
    protected override float OwnDesirability(Agent agent, in Fuzzy.FuzzyArguments args) =>
        !agent.Owner.IsGripping ? float.MinValue
        : Confuse ? 1f
        : (1f - 2f * agent.Owner.GripDamageAccumulation / MathF.Max(agent.Owner.Template.HitTolerance, 1f)) * 2f;

    /// <summary>
    /// Damage mode stops being useful at half the tolerance, the point where its desirability
    /// reaches zero.
    /// </summary>
    public override bool IsUseful(Agent agent) =>
        agent.Owner.IsGripping && (Confuse || agent.Owner.GripDamageAccumulation < agent.Owner.Template.HitTolerance / 2f);

    // Point-blank — the victim is already held.
    public override float MinRange(Agent agent) => 0f;
    public override float MaxRange(Agent agent) => 0f;
    public override float Arc(Agent agent) => MathF.PI;
    public override bool InRange(Agent agent) => true;
    public override bool FacingTarget(Agent agent) => true;

    public override Vector3 DesiredDirection(Agent agent) =>
        Confuse ? -Vector3.UnitZ : Vector3.UnitZ;

    protected override bool Act(Agent agent)
    {
        if (Confuse)
            agent.Owner.PlayAttack(Pick(agent), allowRotate: false);
        else
            agent.Owner.DamageGripped(Pick(agent));

        // It always reports success, so AttackAiState starts the cooldown and picks the next
        // target.
        return true;
    }
}
