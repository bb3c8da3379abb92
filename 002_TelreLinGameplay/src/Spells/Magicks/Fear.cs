using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Fear: every character within 6 of the caster that shares none of his factions and is not behind an active,
/// non-solid self-shield is frightened (<see cref="Character.Fear"/>).
/// </summary>
public sealed class Fear : Magick
{
    public const float Range = 6.0f;
    public const string FearSound = "magick_fear";
    public const string FearEffect = "magick_fear";

    public Fear() : base(MagickType.Fear, SelfClip)
    { }

    public override bool Execute(Character caster)
    {
        if (caster.Manager is not { } level)
            return false;
        // The effect shows even when no one is frightened.
        level.RaiseCue(caster, new WorldEffectCue(FearEffect, caster.Position, Vector3.UnitX));
        foreach (Character character in level.Query(caster.Position, Range, true, false).OfType<Character>())
        {
            // Factions are bit flags; sharing any one bit spares the character. The caster is
            // always skipped.
            if (ReferenceEquals(character, caster) || (character.Factions & caster.Factions) != 0)
                continue;
            // Only an active, non-solid self-shield protects. Solid shields do not.
            if (character.SelfShield is { IsActive: true, IsSolid: false })
                continue;
            character.Fear(caster);
        }
        Sound(caster, FearSound);
        return true;
    }
}
