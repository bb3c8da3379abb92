/*
 * Immutable ability data that adds a type name, range, angle and weight limits, and a drop
 * animation to the shared base fields.
 */
namespace TelreLin.Content.Magicka;

public sealed record PickUpCharacterAbility(float Cooldown, AbilityTarget Target, string Fuzzy,
	IReadOnlyList<string> Animations, string TypeName, float MaxRange, float MinRange, float Angle,
	float MaxWeight, string DropAnimation) : AbilityContent(Cooldown, Target, Fuzzy, Animations)
{
	/// <summary>
	/// The match is ordinal and ignores case, so "zombiegrip" or "ZOMBIEGRIP" also counts.
	/// </summary>
	public bool IsZombieGrip => TypeName.Equals("ZombieGrip", StringComparison.OrdinalIgnoreCase);
}
