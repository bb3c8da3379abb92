using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells.Effects;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A magick: its type, its cast animation and what it does when cast.</summary>
public abstract class Magick
{
    public MagickType Type { get; }
    public string Animation { get; }

    protected Magick(MagickType type, string animation)
    {
        Type = type;
        Animation = animation;
    }

    /// <summary>Casts the magick; false when it could not be cast.</summary>
    public abstract bool Execute(Character caster);

    /// <summary>
    /// Plays the fail sound and returns false, so Execute can end with return Fail(caster).
    /// </summary>
    protected static bool Fail(Character caster)
    {
        Sound(caster, MagickEffects.FailSound);
        return false;
    }

    protected static void Sound(Character character, string cue)
    {
        character.RaiseCue(new SoundCue(cue, MagickEffects.SpellsBank, character.Position, character.Body.Facing));
    }

    public const string SelfClip = "cast_magick_self";
    public const string DirectClip = "cast_magick_direct";
    public const string SweepClip = "cast_magick_sweep";
    public const string GlobalClip = "cast_magick_global";
}

/// <summary>A magick's effect in the world, which can be ended early.</summary>
public interface IMagickEffect
{
    Character Owner { get; }
    void End();
}

/// <summary>The known magicks by type, with their shared sound names and banks.</summary>
public static class MagickEffects
{
    public const string FailSound = "magick_fail";
    public const int SpellsBank = 16;
    public const int AdditionalBank = 512;

    /// <summary>
    /// GetValueOrDefault yields null for a type missing from Known. The ! only silences the
    /// nullable warning.
    /// </summary>
    public static Magick For(MagickType type) => Known.GetValueOrDefault(type)!;

    /// <summary>Whether the magick is one of the instant kinds.</summary>
    public static bool IsInstant(MagickType type) => type is MagickType.Revive or MagickType.Haste or MagickType.Invisibility
        or MagickType.Teleport or MagickType.Napalm or MagickType.ChainLightning;

    /// <summary>
    /// ToDictionary throws on a repeated Type, so each magick type may appear only once. A repeat
    /// fails static initialisation of MagickEffects.
    /// </summary>
    private static readonly Dictionary<MagickType, Magick> Known = new Magick[]
    {
        new Haste(), new Invisibility(), new Levitate(), new Teleport(), new Revive(), new ChainLightning(), new Thunderbolt(),
        new CrashToDesktop(), new Conflagration(), new MeteorShower(), new Napalm(), new PerformanceEnchantment(),
        new Amalgameddon(), new JudgementSpray(), new Wave(), new Rain(), new Blizzard(), new Thunderstorm(), new TimeWarp(),
        new TractorPull(), new ProppMagick(), new Grease(), new Tornado(), new Vortex(), new Fear(), new Charm(), new Confuse(),
        new Nullify(), new Corporealize(), new SummonUndead(), new SummonElemental(), new SummonPhoenix(), new SummonDeath(),
        new Portal(),
    }.ToDictionary(m => m.Type);
}
