/*
 * Applies the per-update effects of attached passive items: timed area drain or regeneration
 * pulses, ally melee boosts, a one-time steam cue, a glow that eases toward whether a non-friend
 * is near, and the Gungnir's visibility while its throw flies. Speed multiplies movement by every
 * attached MoveSpeed item, and MayThrow vetoes throws. Per-item state such as PassiveTimer,
 * PassiveEffect, Glow and Thrown lives on the Item, and area searches find no one when the owner
 * has no manager.
 */
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Items;

/// <summary>Per-frame ItemManager.Update behaviour on an attached passive item.</summary>
public static class Passives
{
    public const float AreaRange = 7;

    /// <summary>ItemManager.PassivePulse — 0.25 s between area pulses.</summary>
    public const float Pulse = 0.25f;

    public const float Drain = 4;

    public const float Regeneration = 2;

    /// <summary>ItemManager.PassivePulse MeleeBoost — 150%, reapplied every update.</summary>
    public const float MeleeBoost = 1.5f;

    /// <summary>ItemManager.Glow — the tip glow eases toward its target at this rate per second.</summary>
    public const float GlowRate = 0.5f;

    /// <summary>Item.cs:128-129 — the Gungnir tip radius while flying.</summary>
    public const float GungnirRadius = 0.5f;

    public const string SteamEffect = "birch_steam";

    /// <summary>ItemManager.PassiveMoveSpeed — every attached MoveSpeed passive item multiplies speed.</summary>
    internal static float Speed(Character owner, float multiplier)
    {
        // Factors multiply together in any order, so items worth 1.2 and 1.5 turn a multiplier of
        // 1 into 1.8.
        foreach (var slot in owner.Equipment)
        {
            var held = slot.Item;
            if (held is null || !held.IsAttached)
                continue;
            if (held.Template?.PassiveAbility == PassiveAbility.MoveSpeed)
                multiplier *= held.Template.PassiveValue;
        }

        return multiplier;
    }

    /// <summary>ItemManager.Update, one attached item.</summary>
    internal static void Run(Character owner, Item item, float dt)
    {
        switch (item.Template.PassiveAbility)
        {
            case PassiveAbility.AreaLifeDrain:
            case PassiveAbility.AreaRegeneration:
            {
                // At most one pulse fires per call, however large dt is.
                item.PassiveTimer -= dt;
                if (item.PassiveTimer > 0)
                    break;

                if (item.Template.PassiveAbility == PassiveAbility.AreaLifeDrain)
                {
                    // Adding Pulse keeps the overshoot, so a timer at -0.05 restarts at 0.2;
                    // regeneration below resets to a full Pulse instead.
                    item.PassiveTimer += Pulse;
                    DrainAround(owner, item.Tip);
                    break;
                }

                item.PassiveTimer = Pulse;
                // The owner counts as its own ally whenever its factions are non-zero.
                foreach (var ally in Around(owner, item.Tip, AreaRange).Where(c => Friends(owner, c)))
                    ally.Heal(Regeneration);
                break;
            }

            case PassiveAbility.EnhanceAllyMelee:
                // There is no timer here, so the boost is applied again on every update.
                foreach (var ally in Around(owner, item.Tip, AreaRange).Where(c => Friends(owner, c)))
                    ally.BoostMelee(MeleeBoost);
                break;

            case PassiveAbility.BirchSteam:
                // The flag makes the cue fire once, not every frame.
                if (!item.PassiveEffect)
                {
                    item.PassiveEffect = true;
                    owner.RaiseCue(new ItemEffectCue(
                        SteamEffect, item.Tip, Vector3.UnitX, true, item.PassiveSource));
                }
                break;

            case PassiveAbility.Glow:
            {
                // A negative PassiveValue becomes a zero range.
                var active = Around(owner, item.Tip, MathF.Max(0, item.Template.PassiveValue))
                    .Any(c => c != owner && !Friends(owner, c));
                // With Glow at 0, a nearby foe and dt 0.1, Glow rises to 0.05.
                item.Glow += ((active ? 1f : 0f) - item.Glow) * dt * GlowRate;
                break;
            }

            case PassiveAbility.Gungner:
                item.IsVisible = !Flying(item);
                break;
        }
    }

    /// <summary>The Gungnir cannot be thrown while an earlier one flies.
    /// The master sword's force attack only leaves with full health.</summary>
    internal static bool MayThrow(Character owner, Item item)
        => item.Template.PassiveAbility switch
        {
            PassiveAbility.Gungner => !Flying(item),
            PassiveAbility.MasterSword => owner.HitPoints >= owner.MaxHitPoints,
            _ => true,
        };

    /// <summary>
    /// A thrown missile that is still alive and still held by a manager counts as flying.
    /// </summary>
    private static bool Flying(Item item)
        => item.Thrown is { IsDead: false, Manager: not null };

    private static void DrainAround(Character owner, Vector3 at)
    {
        // Only the owner is skipped, so allies are drained too, and three victims heal the owner
        // by 12.
        foreach (var other in Around(owner, at, AreaRange).Where(c => c != owner))
        {
            other.Hurt(Drain, Elements.Arcane);
            owner.Heal(Drain);
        }
    }

    private static List<Character> Around(Character owner, Vector3 at, float range)
        => owner.Manager is { } m
            ? [.. m.Query(at, range).OfType<Character>()]
            : [];

    /// <summary>
    /// Characters are friends when their faction bits overlap, so a character with no factions has
    /// no friends.
    /// </summary>
    private static bool Friends(Character a, Character b)
        => (a.Factions & b.Factions) != 0;
}
