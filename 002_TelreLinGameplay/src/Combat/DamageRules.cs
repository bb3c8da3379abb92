/*
 * Works out what one damage entry does to a snapshot of a target and returns a new outcome without
 * changing anything. Hit always runs in this order: it adds element statuses from the unresisted
 * entry, lets Defences.Resist reduce the entry, reads bleed and stun, scales by element
 * multipliers, then judges death. Statuses, Special, Results and Reported are private steps used
 * by Hit.
 */
using System.Numerics;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>The pure damage model: how a hit reads off a status set, and what it does to one.</summary>
public sealed record DamageTarget(
	float HitPoints, float MaxHitPoints, StatusSet Statuses, Defences Defences,
	float HitTolerance = 0f, float BleedRate = 0f,
	bool CanHaveStatus = true, bool IsImmortal = false, bool BloodAndGore = true);

public sealed record DamageOutcome(
	float HitPoints, StatusSet Statuses, DamageResult Result,
	float Dealt = 0f, bool Stunned = false, bool InterruptsCast = false, bool Landed = false);

/// <summary>The pure damage rules; Character and Creature feed them their own state.</summary>
public static class DamageRules
{
	public const float KnockbackElevation = 0.6980619f;
	public const float PushElevation = 0.17453292f; // 10 degrees
	public const float UnpushableMass = 1000f;

	public static DamageOutcome Hit(DamageEntry damage, DamageTarget target)
	{
		ArgumentNullException.ThrowIfNull(target);
		if (!float.IsFinite(damage.Amount) || !float.IsFinite(damage.Magnitude))
			throw new ArgumentOutOfRangeException(nameof(damage), damage, "the amount and magnitude must be finite");
		// A target at zero hit points or below, or an immortal one, keeps its hit points and
		// statuses and gets no result flags.
		if (target.HitPoints <= 0 || target.IsImmortal)
			return new(target.HitPoints, target.Statuses, DamageResult.None);
		// Statuses use the unresisted amount and magnitude, so a hit resisted down to zero still
		// reports its status changes alongside Deflected.
		var (statuses, result, potion) = Statuses(damage, target);
		damage = target.Defences.Resist(damage);
		if (MathF.Abs(damage.Magnitude) <= float.Epsilon)
			return new(target.HitPoints, statuses, result | DamageResult.Deflected, InterruptsCast: potion);
		var stunned = damage.Attack.HasFlag(AttackProperties.Stun) && damage.Amount > 0;
		if (damage.Attack.HasFlag(AttackProperties.Bleed) && damage.Amount > 0 && target.CanHaveStatus)
		{
			var bleed = statuses.Add(StatusEffect.Create(StatusEffects.Bleeding, target.BleedRate, 1, false), target.Defences);
			statuses = bleed.Set; result |= Reported(bleed.Outcome);
		}
		// Attacks without the Damage flag stop here, still counted as landed: they can stun, bleed
		// and add statuses but leave hit points unchanged.
		if (!damage.Attack.HasFlag(AttackProperties.Damage))
			return new(target.HitPoints, statuses, result, Stunned: stunned, InterruptsCast: potion, Landed: true);
		var (factor, special) = Special(damage, statuses);
		float dealt = factor * damage.Magnitude;
		result |= Results(damage, dealt, target.HitTolerance);
		// Healing, where dealt is negative, cannot raise hit points above the maximum.
		float remaining = MathF.Min(target.HitPoints - dealt, target.MaxHitPoints);
		if (target.HitPoints - dealt <= 0)
		{
			// A target gibs if it is frozen, or on heavy overkill with BloodAndGore set: with
			// MaxHitPoints 100, HitPoints - dealt must be -550 or lower.
			bool gib = statuses.Has(StatusEffects.Frozen)
				|| target.HitPoints - dealt <= -0.5f * target.MaxHitPoints - 500 && target.BloodAndGore;
			result |= DamageResult.Dead | (gib ? DamageResult.Gibbed : DamageResult.None);
			// A gib from any element but Unimplemented1 sets the remaining hit points to
			// -MaxHitPoints - UnpushableMass, e.g. -1100 for a maximum of 100.
			if (gib && (damage.Element & ~Elements.Unimplemented1) != 0) remaining = -target.MaxHitPoints - UnpushableMass;
		}
		return new(remaining, special, result, dealt, stunned, potion, true);
	}

	/// <summary>
	/// Keeps Deflected only if every result has it, so a single damaging result clears it; an empty
	/// list gives None.
	/// </summary>
	public static DamageResult Combine(IReadOnlyList<DamageResult> results)
	{
		ArgumentNullException.ThrowIfNull(results);
		if (results.Count == 0) return DamageResult.None;
		var combined = results.Aggregate(DamageResult.None, static (a, r) => a | r);
		return results.All(static r => r.HasFlag(DamageResult.Deflected)) ? combined : combined & ~DamageResult.Deflected;
	}

	public static Vector3 PushVelocity(Vector3 attack, Vector3 target, float elevation, float power, float distance, float mass, float gravity)
	{
		// If mass exceeds 1.25 times power, the square root is NaN and the check below rejects it;
		// mass 2, power 4 and distance 1 give 2·sqrt(0.75) ≈ 1.73.
		float timeInAir = distance * MathF.Max(0, 2 * MathF.Sqrt(1 - (mass - power / 4f) / power));
		var direction = new Vector3(target.X - attack.X, 0, target.Z - attack.Z);
		if (!(power > 0) || !(timeInAir >= 0.000001f) || mass > UnpushableMass || direction.LengthSquared() <= float.Epsilon)
			return Vector3.Zero;
		direction = Vector3.Normalize(direction);
		float speed = 1.4f * MathF.Sqrt(gravity * timeInAir / MathF.Sin(2 * elevation));
		var velocity = new Vector3(direction.X * MathF.Cos(elevation), MathF.Sin(elevation), direction.Z * MathF.Cos(elevation)) * speed;
		// An elevation of zero gives a zero sine and an infinite speed, which becomes no push
		// here.
		if (!float.IsFinite(velocity.LengthSquared())) return Vector3.Zero;
		return velocity;
	}

	public static float Regenerate(float hitPoints, float maxHitPoints, float rate, float dt, StatusSet statuses)
	{
		ArgumentNullException.ThrowIfNull(statuses);
		// NaN hit points fail both comparisons, so like dead or overfull targets they are returned
		// unchanged.
		if (!(hitPoints > 0) || !(hitPoints <= maxHitPoints) || statuses.BlocksRegeneration) return hitPoints;
		return MathF.Min(hitPoints + rate * dt, maxHitPoints);
	}

	/// <summary>
	/// Water and Steam both map to Wet, so an entry with both flags adds Wet twice.
	/// </summary>
	private static readonly (Elements element, StatusEffects status)[] StatusSources =
	[
		(Elements.Fire, StatusEffects.Burning),
		(Elements.Cold, StatusEffects.Frozen),
		(Elements.Water, StatusEffects.Wet),
		(Elements.Poison, StatusEffects.Poisoned),
		(Elements.Life, StatusEffects.Healing),
		(Elements.Steam, StatusEffects.Wet),
	];

	private static (StatusSet Set, DamageResult Result, bool Potion) Statuses(DamageEntry damage, DamageTarget target)
	{
		var statuses = target.Statuses;
		bool potion = false;
		var result = DamageResult.None;
		if (damage.Attack.HasFlag(AttackProperties.Status) && target.CanHaveStatus)
		{
			foreach (var (element, status) in StatusSources)
			{
				if ((damage.Element & element) == 0) continue;
				var change = statuses.Add(StatusEffect.Create(status, damage.Amount, damage.Magnitude, false), target.Defences);
				statuses = change.Set;
				result |= Reported(change.Outcome);
				potion |= change.InterruptsCast;
			}
		}
		return (statuses, result, potion);
	}

	private static (float Factor, StatusSet Statuses) Special(DamageEntry damage, StatusSet statuses)
	{
		float factor = damage.Amount;
		if ((damage.Element & Elements.Lightning) != 0 && statuses.Has(StatusEffects.Wet))
			factor *= 2; // Lightning doubles on wet targets.
		// Only the returned set has its poison thinned; the Frozen check still reads the unthinned
		// set, so an entry with both Lightning and Ice against a wet, frozen target gets a factor
		// of 6.
		var onTarget = (damage.Element & Elements.Life) != 0 ? statuses.ThinPoison(damage.Magnitude) : statuses;
		if ((damage.Element & (Elements.Earth | Elements.Arcane | Elements.Ice)) != 0 && statuses.Has(StatusEffects.Frozen))
			factor *= 3; // Frozen targets break into bonus damage.
		return (factor, onTarget);
	}

	/// <summary>
	/// A dealt value of exactly zero reports Deflected, and Hit is set only when dealt is above
	/// HitTolerance.
	/// </summary>
	private static DamageResult Results(DamageEntry damage, float dealt, float hitTolerance) =>
		DamageResult.None
		| (damage.Attack.HasFlag(AttackProperties.Piercing) && damage.Magnitude > 0 && dealt > 0 ? DamageResult.Pierced : DamageResult.None)
		| (dealt > 0 ? DamageResult.Damaged : dealt < 0 ? DamageResult.Healed : DamageResult.Deflected)
		| (dealt > hitTolerance ? DamageResult.Hit : DamageResult.None);

	private static DamageResult Reported(StatusOutcome outcome) => outcome switch
	{
		StatusOutcome.Added => DamageResult.StatusAdded,
		StatusOutcome.Removed => DamageResult.StatusRemoved,
		_ => DamageResult.None,
	};
}
