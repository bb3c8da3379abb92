using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI;

/// <summary>Lets go of what the grip is holding, from behind enough to spin it over the head.</summary>
public sealed class ThrowGripBehaviour(ThrowGripAbility template, int index) : NpcAbility(template, index)
{
    /// <summary>Where the throw was wanted before it ran — picked once, held until it has.</summary>
    private Vector3? way;

    private ThrowGripAbility Throw => (ThrowGripAbility)Template;

    /// <summary>
    /// Desire rises with damage taken while gripping: 30 against a tolerance of 60 gives 0.5. A
    /// tolerance below 1 counts as 1.
    /// </summary>
    protected override float OwnDesirability(Agent agent, in Fuzzy.FuzzyArguments args) =>
        agent.Owner.IsGripping ? agent.Owner.GripDamageAccumulation / MathF.Max(agent.Owner.Template.HitTolerance, 1f)
            : float.MinValue;

    public override bool IsUseful(Agent agent) => agent.Owner.IsGripping;

    // Point-blank — what gets lifted is thrown, so the distance is the hold's.
    public override float MinRange(Agent agent) => 0f;
    public override float MaxRange(Agent agent) => 0f;
    public override float Arc(Agent agent) => MathF.PI;
    public override bool InRange(Agent agent) => true;
    public override bool FacingTarget(Agent agent) => true;

    public override Vector3 DesiredDirection(Agent agent)
    {
        // A direction is chosen before the cast and held while gripping until the throw happens.
        if (way is not { } direction || !agent.Owner.IsGripping)
        {
            float angle = (float)agent.Owner.NextRandom() * MathF.Tau;
            // Sin goes to X and Cos to Z, so angle 0 points along +Z.
            way = direction = new Vector3(MathF.Sin(angle), 0f, MathF.Cos(angle));
        }

        return direction;
    }

    protected override bool Act(Agent agent)
    {
        var owner = agent.Owner;
        if (owner.GrippedCharacter is not { } victim)
            return false;

        owner.PlayAttack(Pick(agent), allowRotate: false);

        // The toss itself: the victim's impact damage, and the range the
        // release is aimed at.
        victim.CollisionDamages = Throw.Damages;
        owner.GripThrow = new GripThrowAim(Throw.MinRange, Throw.MaxRange, Throw.Elevation);
        // Clearing it makes the next throw pick a fresh direction.
        way = null;

        return true;
    }

    /// <summary>The speed that lands a throw at the middle of its range.</summary>
    public static Vector3 Velocity(Vector3 from, Vector3 facing, Vector3 victim, float min,
        float max, float elevation, float gravity)
    {
        // The aim is mid-range along the facing: min 4 and max 10 give 7 from the starting point.
        var target = from + facing * ((min + max) * 0.5f);
        float dy = target.Y - victim.Y;
        float dx = new Vector2(target.X - victim.X, target.Z - victim.Z).Length();

        var horizontal = new Vector2(facing.X, facing.Z);
        // A facing with no ground component falls back to +Z.
        horizontal = horizontal.LengthSquared() > 1e-12f ? Vector2.Normalize(horizontal) : Vector2.UnitY;
        float cosE = MathF.Cos(elevation);
        var direction = new Vector3(horizontal.X * cosE, MathF.Sin(elevation), horizontal.Y * cosE);

        // This is the projectile formula speed² = g·dx² / (2·cos²e·(dx·tan e − dy)). A zero or
        // negative denominator gives a non-finite speed, and a bare unit direction is returned.
        float denom = 2f * (dx * MathF.Tan(elevation) - dy) * cosE * cosE;
        float speed = MathF.Sqrt(gravity * dx * dx / denom);

        return float.IsFinite(speed) ? direction * speed : direction;
    }
}
