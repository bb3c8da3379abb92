using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Turns a character template's content into the gameplay template composition.
///
/// <para>
/// Every field the gameplay template carries is sourced from the document: the
/// <c>CharacterStats</c> block, resistances, footsteps, equipment, auras, moves and
/// implemented AI.
/// </para>
/// </summary>
public static class CharacterTemplates
{
    /// <summary>The blood type that draws nothing.</summary>
    private const int NoBlood = 5;

    /// <summary>
    /// A character template with its equipment resolved through a library that
    /// can see the package's other XNBs, since bundles keep weapon templates in
    /// sibling definitions.
    /// </summary>
    public static CharacterTemplate From(ContentLoader loader, string templateAsset,
        CharacterTemplateContent content)
    {
        return From(new TemplateLibrary(loader), templateAsset, content);
    }

    /// <inheritdoc cref="From(ContentLoader, string, CharacterTemplateContent)"/>
    public static CharacterTemplate From(TemplateLibrary library, string templateAsset,
        CharacterTemplateContent content)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(content);
        // Slots with no item are skipped, and the remaining slots keep their declared order.
        List<EquipmentTemplate> equipment = [.. from slot in content.Equipment
            where slot.Item is not null
            select new EquipmentTemplate(slot.Slot, slot.Bone,
                new Vector3(slot.Rotation.X, slot.Rotation.Y, slot.Rotation.Z),
                library.Item(templateAsset, slot.Item!))];
        // The content-only overload leaves Equipment null; `with` replaces only that field and
        // keeps every other value it composed.
        return From(content) with { Equipment = equipment };
    }

    /// <summary>
    /// The template a character content document describes.
    /// </summary>
    public static CharacterTemplate From(CharacterTemplateContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        CharacterStats s = content.Stats;
        string id = content.Id;
        Factions factions = content.Factions;
        float maxHitpoints = s.MaxHitpoints;
        // A zero or negative length becomes 0.01, for example 0 gives 0.01; the other stats pass
        // through unclamped.
        float length = MathF.Max(s.Length, 0.01f);
        float radius = s.Radius;
        float mass = s.Mass;
        float speed = s.Speed;
        float turnSpeed = s.TurnSpeed;
        ResistanceTable resistances = ItemTemplates.Resistances(content.Resistances);
        int regeneration = s.Regeneration;
        int hitTolerance = s.HitTolerance;
        float knockdownTolerance = s.KnockdownTolerance;
        float zapModifier = s.ZapModifier;
        float bleedRate = s.BleedRate;
        float stunTime = s.StunTime;
        bool undying = s.Undying;
        float undieTime = s.UndieTime;
        float undieHitPoints = s.UndieHitPoints;
        bool ethereal = content.IsEthereal;
        // A single move animation with the Ghost flag makes the whole character a ghost.
        bool ghost = content.MoveAnimations.Any(
            m => m.Movement.HasFlag(MovementProperties.Ghost));
        // Only the first model's scale counts; with no models, or a scale of zero or below, the
        // scale is 1.
        float scale = content.Models.Count > 0 && content.Models[0].Scale > 0f
            ? content.Models[0].Scale
            : 1f;
        List<Aura> auras = [.. content.Auras.Select(BuffTemplates.Aura)];
        // Navigation movement is the OR of every move animation's flags, starting from no flags;
        // the cast assumes MovementProperties and NavMovement share bit values.
        return new CharacterTemplate(id, factions, maxHitpoints, length, radius, mass,
            speed, turnSpeed, resistances, regeneration, hitTolerance, knockdownTolerance,
            zapModifier, bleedRate, stunTime, undying, undieTime, undieHitPoints,
            ethereal, ghost, Equipment: null, scale, auras,
            HasGibs: content.Gibs.Count > 0, content.Fearless, content.Uncharmable,
            content.Nonslippery, AiProfiles.From(content),
            content.CanSeeInvisible, content.MoveAnimations.Aggregate(default(NavMovement),
                (all, m) => all | (NavMovement)m.Movement), s.MaxPanic)
        {
            // HealthBars is at least 1, so zero or negative counts become 1. Any blood type other
            // than NoBlood bleeds.
            Sounds = ItemTemplates.Sounds(content.Sounds),
            HealthBars = Math.Max(1, s.NumberOfHealthBars),
            BreakFreeStrength = content.Ai.BreakFreeStrength,
            Bleeds = content.BloodType != NoBlood,
        };
    }
}
