/*
 * Immutable ability data that adds range limits, an arc, weapon numbers and a rotate flag.
 */
namespace TelreLin.Content.Magicka;

/// <summary>
/// MinRange comes before MaxRange here, the reverse of the other records, so positional
/// construction must follow this order.
/// </summary>
public sealed record MeleeAbility(float Cooldown, AbilityTarget Target, string Fuzzy,
	IReadOnlyList<string> Animations, float MinRange, float MaxRange, float Arc,
	IReadOnlyList<int> Weapons, bool Rotate) : AbilityContent(Cooldown, Target, Fuzzy, Animations);
