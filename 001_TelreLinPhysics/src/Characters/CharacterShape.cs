/*
 * Holds a character's size, mass and speed; Validate checks Radius, Length, Mass and Speed in that
 * order and throws ArgumentOutOfRangeException naming the first value that fails.
 */
namespace TelreLin.Physics.Characters;

public sealed record CharacterShape(
	float Radius,
	float Length,
	float Mass,
	float Speed,
	bool Flies = false)
{
	/// <summary>
	/// Smallest permitted <see cref="Length"/>.
	/// </summary>
	public const float MinLength = 0.01f;

	internal void Validate()
	{
		Check(Radius > 0f, Radius, nameof(Radius));
		// A Length of exactly 0.01 passes.
		Check(Length >= MinLength, Length, nameof(Length));
		Check(Mass > 0f, Mass, nameof(Mass));
		Check(Speed >= 0f, Speed, nameof(Speed));
	}

	private static void Check(bool valid, float value, string name)
	{
		// Infinity passes the comparisons above, so the IsFinite test is what rejects it; NaN
		// fails both tests.
		if (!valid || !float.IsFinite(value))
			throw new ArgumentOutOfRangeException(name, value, "out of range");
	}
}
