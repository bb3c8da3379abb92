/*
 * Immutable ability data that adds range limits, an angle and an elevation to the shared base
 * fields.
 */
namespace TelreLin.Content.Magicka;

public sealed record JumpAbility(float Cooldown, AbilityTarget Target, string Fuzzy,
	IReadOnlyList<string> Animations, float MaxRange, float MinRange, float Angle, float Elevation)
	: AbilityContent(Cooldown, Target, Fuzzy, Animations);
