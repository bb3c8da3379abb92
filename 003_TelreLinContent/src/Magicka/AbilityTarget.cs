namespace TelreLin.Content.Magicka;

/// <summary>
/// An ability's target; the enum has no zero.
/// </summary>
public enum AbilityTarget : byte {
	/// <summary>
	/// Numbering starts at 1, so default(AbilityTarget) is 0 and names no target.
	/// </summary>
	Self = 1,
	Enemy,
	Friendly,
}
