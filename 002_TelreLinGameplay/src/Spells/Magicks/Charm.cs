/*
 * Picks one target with Aimed and charms it. Aimed queries the caster's level within range, skips
 * the caster and any character the filter rejects, and keeps the one whose horizontal direction
 * makes the smallest angle with the caster's facing. Here the filter drops characters already
 * charmed and any sharing a faction flag with the caster. With no target the caster plays the fail
 * sound and Execute returns false. Otherwise the charm sound plays at the target, which is charmed
 * for Duration. Confuse reuses Aimed with a filter that accepts everyone.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Charm: the uncharmed character of another faction nearest the caster's facing within 14 is charmed
/// (<see cref="Character.Charm"/>) for 15 seconds.
/// </summary>
public sealed class Charm : Magick
{
    public const float Range = 14.0f;
    public const float Duration = 15.0f;
    public const string CharmSound = "magick_charm";

    public Charm() : base(MagickType.Charm, SweepClip)
    { }

    public override bool Execute(Character caster)
    {
        // Factions are flags: caster 0b01 and character 0b10 give 0, so the character is eligible;
        // a character with 0b11 shares a bit and is skipped.
        Character? target = Aimed(caster, Range, character => !character.IsCharmed && (character.Factions & caster.Factions) == 0);
        if (target is null)
            return Fail(caster);
        Sound(target, CharmSound);
        target.Charm(caster, Duration);
        return true;
    }

    /// <summary>The character closest to where the caster faces that passes <paramref name="eligible"/>, within <paramref name="range"/>.</summary>
    internal static Character? Aimed(Character caster, float range, Func<Character, bool> eligible)
    {
        if (caster.Manager is not { } level)
            return null;
        Character? best = null;
        // Starting at MaxValue lets the first eligible character win. The strict comparison below
        // keeps the earlier of two equal angles.
        float topAngle = float.MaxValue;
        foreach (Character character in level.Query(caster.Position, range, true, false).OfType<Character>())
        {
            if (ReferenceEquals(character, caster) || !eligible(character))
                continue;
            Vector3 toward = character.Position - caster.Position;
            // Height differences are flattened away so they add nothing to the angle.
            toward.Y = 0.0f;
            // A character at the caster's horizontal spot gets angle 0 and counts as straight
            // ahead. Clamp keeps Acos in its domain despite rounding. Facing +Z with a character
            // at (1,0,1) gives dot 0.707 and angle π/4. Angles run up to π, so someone behind is
            // still chosen when nobody is nearer the facing.
            float angle = toward.LengthSquared() > 1.0e-12f
                ? MathF.Acos(Math.Clamp(Vector3.Dot(caster.Body.Facing, Vector3.Normalize(toward)), -1.0f, 1.0f))
                : 0.0f;
            if (angle < topAngle)
            {
                topAngle = angle;
                best = character;
            }
        }
        return best;
    }
}
