/*
 * Casting Haste plays its cast sound at the caster, then hastes him for Duration seconds; nothing
 * is checked first, so the cast always succeeds.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.Haste</c>.
/// </summary>
public sealed class Haste : Magick
{
    public const float Duration = 10f;

    public const string CastSound = "magick_haste";

    public Haste() : base(MagickType.Haste, "cast_magick_self") { }

    public override bool Execute(Character caster)
    {
        Sound(caster, CastSound);

        caster.Haste(Duration);

        return true;
    }
}
