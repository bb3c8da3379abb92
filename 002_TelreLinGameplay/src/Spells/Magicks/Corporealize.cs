using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Corporealize: every character within 30 of the caster is made corporeal (<see cref="Character.Ethereal"/> false).
/// </summary>
public sealed class Corporealize : Magick
{
    public const float Range = 30.0f;
    public const string CorporealizeSound = "magick_corporealize";

    public Corporealize() : base(MagickType.Corporealize, SelfClip)
    { }

    public override bool Execute(Character caster)
    {
        // The sound plays, and the cast counts as done, even when the caster has no manager.
        Sound(caster, CorporealizeSound);
        if (caster.Manager is { } level)
        {
            // The caster is not excluded, so it is made corporeal too.
            foreach (Character character in level.Query(caster.Position, Range, false, false).OfType<Character>())
                character.Ethereal(false, 1f, 1f);
        }
        return true;
    }
}
