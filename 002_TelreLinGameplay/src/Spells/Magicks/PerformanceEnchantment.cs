using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.PerformanceEnchantment</c> ("cast_magick_self"): enchants the caster (see
/// <see cref="Character.Enchant"/>): he runs ever faster for <see cref="Boost"/> seconds, then
/// pays for it, slowed, for the last four.
/// </summary>
public sealed class PerformanceEnchantment : Magick
{
    /// <summary>The seconds of speed, as long as a haste.</summary>
    public const float Boost = Haste.Duration;

    /// <summary>The seconds of slump at the end, which the enchantment counts down by itself.</summary>
    public const float Slump = 4f;

    public const string CastSound = "woot_magick_enchantment";

    public PerformanceEnchantment() : base(MagickType.PerformanceEnchantment, SelfClip) { }

    public override bool Execute(Character caster)
    {
        Sound(caster, CastSound);

        // A new cast starts the whole enchantment over.
        caster.Enchant(Boost + Slump);

        return true;
    }
}
