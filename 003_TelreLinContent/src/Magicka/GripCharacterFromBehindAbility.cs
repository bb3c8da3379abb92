/*
 * Immutable ability data that extends the shared base fields with range, angle and maximum-weight
 * limits.
 */
namespace TelreLin.Content.Magicka;

public sealed record GripCharacterFromBehindAbility(float Cooldown, AbilityTarget Target, string Fuzzy,
	IReadOnlyList<string> Animations, float MaxRange, float MinRange, float Angle, float MaxWeight)
	: AbilityContent(Cooldown, Target, Fuzzy, Animations);
