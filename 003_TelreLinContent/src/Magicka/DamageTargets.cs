using System;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Whom a spell's damage hits, a combination over the caster's relation to a character.
/// </summary>
[Flags]
public enum DamageTargets : byte {
	/// <summary>
	/// Target is zero, so HasFlag(Target) always holds. All sets bits beyond the three named ones.
	/// </summary>
	Target =        0,
	Friendly = 1 << 0,
	Enemy =    1 << 1,
	NonCharacters = 1 << 2,
	All =           byte.MaxValue,
}
