/*
 * Starts the same Water weather field that rain uses, with the same values, and then makes it
 * storm. It returns false only when no field starts.
 */
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>Rain that also produces lightning.</summary>
public sealed class Thunderstorm : Magick
{
    public Thunderstorm() : base(MagickType.ThunderS, "cast_magick_global") { }

    public override bool Execute(Character caster)
    {
        Weather? weather = Weather.Start(caster, Elements.Water, 17.5F, 0);

        if (weather is null)
        {
            return false;
        }

        weather.Storm();

        return true;
    }
}
