namespace TelreLin.Content.Magicka;

/// <summary>
/// Which characters an aura affects.
/// </summary>
public enum AuraTarget : byte {
	/// <summary>
	/// Each ButSelf member follows its base. Type is 6 and Faction is 8.
	/// </summary>
	Friendly = 0,
	FriendlyButSelf,
	Enemy,
	All,
	AllButSelf,
	Self,
	Type,
	TypeButSelf,
	Faction,
	FactionButSelf,
}
