namespace TelreLin.Content.Magicka;

/// <summary>
/// What an applied buff colors its target's visuals.
/// </summary>
public enum BuffVisualCategory : byte {
	/// <summary>
	/// None is zero and the default. Offensive through Special number 1 to 3.
	/// </summary>
	None = 0,
	Offensive,
	Defensive,
	Special,
}
