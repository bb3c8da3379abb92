using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>A Water field falling around the caster.</summary>
public sealed class Rain : Magick
{
    public Rain() : base(MagickType.Rain, "cast_magick_global") { }

    /// <summary>
    /// Fails the cast when no weather was started.
    /// </summary>
    public override bool Execute(Character caster) => Weather.Start(caster, Elements.Water, 17.5F, 0) is not null;
}
