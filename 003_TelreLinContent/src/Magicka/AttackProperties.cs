using System;

namespace TelreLin.Content.Magicka;

/// <summary>
/// What an attack does, a combination of flags.
/// </summary>
[Flags]
public enum AttackProperties {
	None =                 0,
	Damage =       1 <<  0,
	Knockdown =    1 <<  1,
	Pushed =       1 <<  2,
	/// <summary>Knockdown and Pushed together.</summary>
	Knockback =    1 <<  1 | 1 << 2,
	Piercing =     1 <<  3,
	ArmourPiercing = 1 <<  4,
	Status =       1 <<  5,
	Entanglement = 1 <<  6,
	Stun =         1 <<  7,
	Bleed =        1 <<  8,
}
