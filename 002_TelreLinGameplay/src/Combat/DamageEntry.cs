using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Combat;

/// <summary>A damage source in flight: kind, element, per-instance strength and magnitude.</summary>
/// <remarks>
/// Amount is the per-instance base damage; Magnitude scales it —
/// damage applied per point of Magnitude each hit.
/// </remarks>
public readonly record struct DamageEntry(
	AttackProperties Attack, Elements Element, float Amount, float Magnitude)
{
	/// <summary>
	/// Magnitudes add, and Amount becomes their magnitude-weighted average. Example: (10, 1) with
	/// (20, 3) gives amount 17.5, magnitude 4.
	/// </summary>
	public static DamageEntry Combine(DamageEntry a, DamageEntry b)
	{
		float magnitude = a.Magnitude + b.Magnitude;
		// Zero total magnitude yields amount 0 instead of dividing by zero.
		float amount = magnitude == 0 ? 0 : (a.Amount * a.Magnitude + b.Amount * b.Magnitude) / magnitude;
		return new(a.Attack | b.Attack, a.Element | b.Element, amount, magnitude);
	}
}
