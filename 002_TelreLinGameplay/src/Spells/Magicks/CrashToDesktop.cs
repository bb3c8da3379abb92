using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.CTD</c> ("cast_magick_global"), the crash to desktop: the world around the
/// caster falls over. Every character within <see cref="Range"/> who is not one of his allies
/// is overkilled at once, with a great shake; the caster and his allies are spared. With nobody
/// to take down the cast fails.
/// </summary>
public sealed class CrashToDesktop : Magick
{
    /// <summary>How far the crash reaches, about what the camera shows.</summary>
    public const float Range = 25f;

    public const string CrashSound = "magick_ctd";

    public CrashToDesktop() : base(MagickType.CTD, GlobalClip) { }

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } manager) return Fail(caster);

        var victims = manager.Query(caster.Position, Range).OfType<Character>()
            .Where(c => !ReferenceEquals(c, caster) && !c.IsDead && (c.Factions & caster.Factions) == 0)
            .ToList();
        if (victims.Count == 0) return Fail(caster);

        Sound(caster, CrashSound);
        manager.RaiseCue(caster, new CameraShakeCue(caster.Position, 2f, 1f));
        foreach (var victim in victims)
            victim.OverKill();

        return true;
    }
}
