/*
 * Holds one Magicka item's data as an immutable positional record, compared by value across all
 * its fields.
 */
using TelreLin.Content.Xna;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;
/// <summary>
/// Melee, Ranged and SpecialRechargeTime are nullable, so an item may lack any of them.
/// </summary>
public sealed record class ItemContent(
	string Name,
	string DisplayName,
	string Description,
	IReadOnlyList<SoundContent> Sounds,
	bool Pickable,
	bool Bound,
	int BlockValue,
	byte WeaponClass,
	float CooldownTime,
	bool HideModel,
	bool HideEffect,
	bool PauseSounds,
	IReadOnlyList<ResistanceContent> Resistances,
	byte PassiveAbility,
	float PassiveAbilityValue,
	IReadOnlyList<string> Effects,
	IReadOnlyList<PointLightContent> Lights,
	float? SpecialRechargeTime,
	SpecialAbilityContent SpecialAbility,
	ItemMelee? Melee,
	ItemRanged? Ranged,
	float Scale,
	ExternalReference Model,
	IReadOnlyList<AuraContent> Auras);
