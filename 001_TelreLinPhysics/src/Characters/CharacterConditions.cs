namespace TelreLin.Physics.Characters;

/// <summary>
/// What the character brain is told about the state of the character's body.
/// </summary>
public sealed record CharacterConditions(
	bool IsAlive = true,
	bool IsPlayer = false,
	bool IsEntangled = false,
	bool IsKnockedDown = false,
	bool CanBeKnockedDown = true,
	bool IsLevitating = false,
	bool IsOnGrease = false,
	bool IgnoresImpacts = false,
	bool IsIntangible = false,
	float TurnSpeed = 10f,
	float? FlyGround = null)
{
	/// <summary>
	/// Conditions with every value at its default.
	/// </summary>
	public static CharacterConditions Default { get; } = new();
}
