namespace TelreLin.Content.Magicka;

using TelreLin.Content.Xna;
using System.Collections.Generic;

/// <summary>
/// Defines the primary content record that is compiled from CharacterTemplate XMLs.
/// </summary>
/// <param name="Id"> Defines the internal identifier of the character. </param>
/// <param name="DisplayId"> Defines the display localization key of the character. </param>
/// <param name="Factions"> Defines the faction flags of the character. </param>
/// <param name="BloodType"> Defines the blood type of the character. </param>
/// <param name="IsEthereal"> Defines whether or not the character is ethereal. </param>
/// <param name="LooksEthereal"> Defines whether or not the character appears ethereal. </param>
/// <param name="Fearless"> Defines whether or not the character is immune from fear. </param>
/// <param name="Uncharmable"> Defines whether or not the character is immune from charm. </param>
/// <param name="Nonslippery"> Defines whether or not the character is immune from banishment slips. </param>
/// <param name="HasFairy"> Defines whether or not the character is a battle mage. </param>
/// <param name="CanSeeInvisible"> Defines whether or not the character can see invisible creatures. </param>
/// <param name="Sounds"> Defines a list of sound cues and their bank. </param>
/// <param name="Gibs"> Defines a list of gibs and their properties. </param>
/// <param name="Lights"> Defines a list of attached lights. </param>
/// <param name="Stats"> Defines the statistics of a character. </param>
/// <param name="SummonElementBank"> Defines the sound bank of the fire/beam summon element effect. </param>
/// <param name="SummonElementCue"> Defines the sound cue of the fire/beam summon element effect. </param>
/// <param name="Resistances"> Defines a list of resistances of the character. </param>
/// <param name="Models"> Defines a list of model variants of the character. </param>
/// <param name="Skeleton"> Defines an external reference to the skeleton of the character. </param>
/// <param name="AttachedEffects"> Defines a list of effects of the character. </param>
/// <param name="AnimationSets"> Defines a list of animation sets of the character. </param>
/// <param name="Equipment"> Defines a list of equipment of the character. </param>
/// <param name="Events"> Defines a list of event collections of the character. </param>
/// <param name="Ai"> Defines AI related behaviors of the character. </param>
/// <param name="Abilities"> Defines a list of abilities of the character. </param>
/// <param name="MoveAnimations"> Defines a list of strafe move animations of the character. </param>
/// <param name="Buffs"> Defines a list of permanent buffs of the character. </param>
/// <param name="Auras"> Defines a list of permanent spell auras of the character. </param>
public sealed record CharacterTemplateContent(
    string Id,
    string DisplayId,
    Factions Factions,
    int BloodType,
    bool IsEthereal,
    bool LooksEthereal,
    bool Fearless,
    bool Uncharmable,
    bool Nonslippery,
    bool HasFairy,
    bool CanSeeInvisible,
    IReadOnlyList<SoundContent> Sounds,
    IReadOnlyList<GibContent> Gibs,
    IReadOnlyList<AttachedLightContent> Lights,
    CharacterStats Stats,
    SoundBanks SummonElementBank,
    string SummonElementCue,
    IReadOnlyList<ResistanceContent> Resistances,
    IReadOnlyList<ModelVariantContent> Models,
    ExternalReference Skeleton,
    IReadOnlyList<AttachedEffectContent> AttachedEffects,
    IReadOnlyList<AnimationSetContent> AnimationSets,
    IReadOnlyList<EquipmentContent> Equipment,
    IReadOnlyList<EventCollectionContent> Events,
    CharacterAiWeights Ai,
    IReadOnlyList<AbilityContent> Abilities,
    IReadOnlyList<MoveAnimationsContent> MoveAnimations,
    IReadOnlyList<BuffContent> Buffs,
    IReadOnlyList<AuraContent> Auras);
