using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Items;

/// <summary>Item-mounted special abilities — items.xml <c>SpecialAbility</c>/<c>SpecialAnimation</c> and
/// ItemManager.PreLoadSpecialAbilities.</summary>
/// <param name="Type">The ability name; <see cref="SpecialAbilities.Works"/> tells whether it is executed.</param>
/// <param name="Animation">The attack animation played when the ability is used.</param>
/// <param name="DisplayName">The select-spell popup label, when the popup presents this ability in a hand.</param>
/// <param name="Elements">Defensive-menu element filter; null or empty keeps every element.</param>
public sealed record SpecialAbilityTemplate(
    string Type,
    string Animation = SpecialAbilities.DefaultAnimation,
    string? DisplayName = null,
    IReadOnlyList<Spells.Elements>? Elements = null)
{
    public void Validate()
    {
        // Both must be non-empty, because Use plays the animation and looks up the type without
        // checking them.
        ArgumentException.ThrowIfNullOrEmpty(Type);
        ArgumentException.ThrowIfNullOrEmpty(Animation);
    }
}

public static class SpecialAbilities
{
    public const string DefaultAnimation = "cast_self";

    /// <summary>ItemManager.Update / MagickSword — the effect shown while a special is charged.</summary>
    public const string ReadyEffect = "special_ready";

    /// <summary>ItemManager.cs:558 — the recharge sound played at the item's tip.</summary>
    public const string RechargeSound = "staff_recharge01";

    /// <summary>MagickInvisibility — the special's own cue, raised at the caster.</summary>
    public const string InvisibilitySound = "magick_invisibility";

    /// <summary>
    /// Seconds passed to SetInvisible on each use.
    /// </summary>
    public const float InvisibilityTime = 15;

    public const int WeaponsBank = 128;

    public const int SpellsBank = 16;

    /// <summary>A vanilla ability name this engine executes. WarpStone is not registered (no handler exists).</summary>
    public static bool Works(string type)
        => Known.ContainsKey(type);

    /// <summary>ItemManager.ExecuteSpecialCommand. Returns whether the ability exists.</summary>
    public static bool Execute(Character owner, SpecialAbilityTemplate ability)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(ability);

        // Lookup ignores case. An unregistered type returns false without doing anything.
        return Known.TryGetValue(ability.Type, out var apply) && apply(owner, ability);
    }

    /// <summary>ItemManager.UseSpecialAbility — plays the animation, runs the ability and starts the recharge.
    /// Invisibility also flags JustCastInvisible.</summary>
    public static bool Use(Character owner, Item item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        // Not ready means nothing is played and the cooldown is left alone.
        if (!item.IsSpecialReady)
            return false;

        var special = item.Template.Special;
        owner.PlayAttack(special.Animation, false);
        // The result is ignored: an unregistered type still plays the animation, starts the
        // recharge, and Use returns true.
        Execute(owner, special);
        // Matched with the same case rule as Known, so the flag follows exactly the names the
        // invisibility entry runs for.
        if (string.Equals(special.Type, "Invisibility", StringComparison.OrdinalIgnoreCase))
            owner.JustCastInvisible = true;
        item.SpecialCooldown = item.Template.SpecialRechargeTime;

        return true;
    }

    /// <summary>
    /// Case-insensitive keys, so "invisibility" in data finds this entry.
    /// </summary>
    private static readonly Dictionary<string, Func<Character, SpecialAbilityTemplate, bool>> Known =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["SpecialAnimation"] = static (_, _) => true, // ItemManager.SpecialAnimation

            // MagickInvisibility: the cue at the caster, then the caster turns invisible.
            ["Invisibility"] = static (owner, _) =>
            {
                owner.RaiseCue(new SoundCue(InvisibilitySound, Categories.Ability, owner.Position, owner.Body.Facing));
                owner.SetInvisible(InvisibilityTime);

                return true;
            },
        };
}
