/*
 * Applies one damage entry to each damageable entity returned around a point, scaling magnitude
 * linearly down to zero at the range's edge, and merges the results with OR.
 */
using System.Numerics;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Entities;

public static class Splash
{
	public static DamageResult Hit(EntityManager manager, Entity? attacker, Entity ignored, Vector3 origin, float range, DamageEntry damage)
	{
		ArgumentNullException.ThrowIfNull(manager);
		if (range <= 0 || !float.IsFinite(range)) return DamageResult.None;
		var result = DamageResult.None;
		foreach (var entity in manager.Query(origin, range, true, false))
		{
			if (ReferenceEquals(entity, ignored) || !entity.IsDamageable || entity is Characters.Character { IsEthereal: true }) continue;
			float distance = Vector3.Distance(origin, entity.Position) - entity.Radius;
			// Distance runs to the entity's edge: with range 10, a centre 6 away and radius 1, the
			// multiplier is 0.5.
			float multiplier = 1 - distance / range;
			if (multiplier <= 0) continue;
			result |= entity.Damage(damage with { Magnitude = damage.Magnitude * multiplier }, attacker, origin);
		}
		return result;
	}
}
