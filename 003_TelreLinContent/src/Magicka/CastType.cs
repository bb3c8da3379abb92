namespace TelreLin.Content.Magicka;

/// <summary>
/// How a spell casts in front of its caster.
/// </summary>
public enum CastType {
	None,

	/// <summary>
	/// Blast equals None at zero, so either name may print for 0. Force is 1.
	/// </summary>
	Blast = None,

	Force,
	Area,
	Self,
	Weapon,
	Magick,
}
