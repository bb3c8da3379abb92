/*
 * Turns buff and aura content records into validated gameplay objects. Each public method picks
 * the gameplay type by matching the record's concrete content type, casts enums and copies colors
 * component by component, then calls the result's Validate and rethrows its ArgumentException as
 * InvalidDataException. Aura builds the buff it carries through Buff, so a bad inner buff fails
 * before the aura itself is validated. Unknown record types and modifier kinds also throw
 * InvalidDataException.
 */
using System.IO;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Engine.Characters;

/// <summary>
/// Builds runtime buffs and auras from their content terms and validates them.
/// </summary>
public static class BuffTemplates
{
    /// <summary>
    /// Builds with Make and then validates. Null content throws ArgumentNullException from Make,
    /// not InvalidDataException.
    /// </summary>
    public static Buff Buff(BuffContent content)
    {
        Buff buff = Make(content);
        try
        {
            buff.Validate();
        }
        catch (ArgumentException exc)
        {
            // The original exception stays as the inner exception. Callers that load content then
            // need to handle only one exception type for bad data.
            throw new InvalidDataException(exc.Message, exc);
        }
        return buff;
    }

    /// <summary>
    /// Builds without validating. Each arm copies Ttl, the visual, the color and Effect into the
    /// matching gameplay buff. The first arm whose type matches is the one used.
    /// </summary>
    private static Buff Make(BuffContent content)
    {
        ArgumentNullException.ThrowIfNull(content, nameof(content));
        // The cast keeps the numeric value unchecked, so a value with no named BuffVisual member
        // passes through here.
        TelreLin.Gameplay.Buffs.BuffVisual visual = (TelreLin.Gameplay.Buffs.BuffVisual)content.Visual;
        System.Numerics.Vector3 color = Numerics(content.Color);
        return content switch
        {
            TelreLin.Content.Magicka.BoostDamageBuff boost => new TelreLin.Gameplay.Buffs.BoostDamageBuff(boost.Ttl,
                ItemTemplates.Damage(boost.Damage), visual, color, boost.Effect),
            TelreLin.Content.Magicka.DealDamageBuff damage => new TelreLin.Gameplay.Buffs.DealDamageBuff(damage.Ttl,
                ItemTemplates.Damage(damage.Damage), visual, color, damage.Effect),
            TelreLin.Content.Magicka.ResistanceBuff resistance => new TelreLin.Gameplay.Buffs.ResistanceBuff(resistance.Ttl,
                new Resistance(resistance.Resistance.Elements, resistance.Resistance.Multiplier, resistance.Resistance.Modifier,
                resistance.Resistance.StatusResistance), visual, color, resistance.Effect),
            TelreLin.Content.Magicka.UndyingBuff undying => new TelreLin.Gameplay.Buffs.UndyingBuff(undying.Ttl, visual, color,
                undying.Effect),
            TelreLin.Content.Magicka.BoostBuff boost => new TelreLin.Gameplay.Buffs.BoostBuff(boost.Ttl, boost.Amount, visual,
                color, boost.Effect),
            TelreLin.Content.Magicka.ReduceAggroBuff reduce => new TelreLin.Gameplay.Buffs.ReduceAggroBuff(reduce.Ttl,
                reduce.Amount, visual, color, reduce.Effect),
            TelreLin.Content.Magicka.ModifierBuff modifier => new TelreLin.Gameplay.Buffs.ModifierBuff(modifier.Ttl,
                Kind(modifier.Kind), modifier.Multiplier, modifier.Modifier, visual, color, modifier.Effect),
            _ => throw new InvalidDataException($"unknown buff {content.GetType().Name}"),
        };
    }

    /// <summary>
    /// Builds an aura buff, and the buff its auras carry on to those they reach.
    /// </summary>
    public static TelreLin.Gameplay.Buffs.Aura Aura(AuraContent content)
    {
        ArgumentNullException.ThrowIfNull(content, nameof(content));
        // Both casts keep the numeric value. Nothing here checks that it names a member of the
        // target enum.
        TelreLin.Gameplay.Buffs.AuraTarget target = (TelreLin.Gameplay.Buffs.AuraTarget)content.Target;
        TelreLin.Gameplay.Buffs.BuffVisual visual = (TelreLin.Gameplay.Buffs.BuffVisual)content.Visual;
        System.Numerics.Vector3 color = Numerics(content.Color);
        // For BuffAura, the carried buff goes through Buff and is validated before the aura
        // exists. TargetTypes becomes an array through Types.
        TelreLin.Gameplay.Buffs.Aura aura = content switch
        {
            TelreLin.Content.Magicka.BuffAura buff => new TelreLin.Gameplay.Buffs.BuffAura(target, buff.Ttl, buff.Radius,
                Buff(buff.Buff), Types(buff.TargetTypes), (TelreLin.Gameplay.Characters.Factions)buff.TargetFaction, visual,
                color, buff.Effect),
            TelreLin.Content.Magicka.DeflectAura deflect => new TelreLin.Gameplay.Buffs.DeflectAura(target, deflect.Ttl,
                deflect.Radius, deflect.Strength, visual, color, deflect.Effect),
            TelreLin.Content.Magicka.BoostAura boost => new TelreLin.Gameplay.Buffs.BoostAura(target, boost.Ttl, boost.Radius,
                boost.Magnitude, visual, color, boost.Effect),
            TelreLin.Content.Magicka.LifeStealAura stealer => new TelreLin.Gameplay.Buffs.LifeStealAura(target, stealer.Ttl,
                stealer.Radius, stealer.Amount, visual, color, stealer.Effect),
            TelreLin.Content.Magicka.LoveAura love => new TelreLin.Gameplay.Buffs.LoveAura(target, love.Ttl, love.Radius,
                love.LoveRadius, love.LoveTtl, visual, color, love.Effect),
            _ => throw new InvalidDataException($"unknown aura {content.GetType().Name}"),
        };
        try
        {
            // Validation runs after the switch, so an unknown aura type throws before reaching it.
            aura.Validate();
        }
        catch (ArgumentException exc)
        {
            throw new InvalidDataException(exc.Message, exc);
        }
        return aura;
    }

    /// <summary>
    /// Only the three listed kinds map. Any other value throws InvalidDataException, which Make
    /// lets escape as it is.
    /// </summary>
    private static Modified Kind(ModifierBuffKind kind) => kind switch
    {
        ModifierBuffKind.Health => TelreLin.Gameplay.Buffs.Modified.HitPoints,
        ModifierBuffKind.Magicka => TelreLin.Gameplay.Buffs.Modified.SpellTtl,
        ModifierBuffKind.MoveSpeed => TelreLin.Gameplay.Buffs.Modified.SpellRange,
        _ => throw new InvalidDataException($"unknown modifier buff {kind}"),
    };

    /// <summary>
    /// Splits on commas without trimming. "a, b" yields "a" and " b", and an empty string yields
    /// one empty entry.
    /// </summary>
    private static string[] Types(string types) => types.Split(',');

    /// <summary>
    /// Copies X, Y and Z one by one into the System.Numerics vector the gameplay types take.
    /// </summary>
    private static System.Numerics.Vector3 Numerics(Microsoft.Xna.Framework.Vector3 v) => new(v.X, v.Y, v.Z);
}
