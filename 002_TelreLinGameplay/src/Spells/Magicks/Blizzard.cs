using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>The same field as <see cref="Rain"/>, Cold instead of Water.</summary>
public sealed class Blizzard : Magick
{
    public Blizzard() : base(MagickType.Blizzard, "cast_magick_global") { }

    /// <summary>
    /// Same call as Rain with Cold and other arguments; fails the cast when no weather starts.
    /// </summary>
    public override bool Execute(Character caster) => Weather.Start(caster, Elements.Cold, 10, 1) is not null;
}
