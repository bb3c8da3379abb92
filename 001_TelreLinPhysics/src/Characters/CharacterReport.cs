namespace TelreLin.Physics.Characters;

/// <summary>
/// What a character did this frame that the surrounding game needs to answer
/// for.
/// </summary>
/// <param name="ImpactSpeed">
/// The speed of the impact, or <c>null</c> when there was none.
/// </param>
/// <param name="KnockedDownSelf">
/// This character was knocked off its feet this frame.
/// </param>
/// <param name="KnockedDown">Bodies it knocked off their feet this frame.</param>
/// <param name="Touched">Bodies it touched this frame.</param>
public sealed record CharacterReport(
	float? ImpactSpeed,
	bool KnockedDownSelf,
	IReadOnlyList<CharacterBody> KnockedDown,
	IReadOnlyList<CharacterBody> Touched)
{
	/// <summary>A frame in which nothing of note happened.</summary>
	public static CharacterReport Quiet { get; } = new(
		ImpactSpeed: null,
		KnockedDownSelf: false,
		KnockedDown: Array.Empty<CharacterBody>(),
		Touched: Array.Empty<CharacterBody>());
}
