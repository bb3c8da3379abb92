/*
 * Confuse aims through Charm.Aimed with a filter that accepts every character but the caster, so
 * allies and already confused characters can be chosen. With none in range it fails with the fail
 * sound. Otherwise it confuses the target for Duration and raises the sound at the target in
 * CharactersBank, not the spells bank that Magick.Sound uses.
 */
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Confuse: the character nearest the caster's facing within 14 is confused for 15 seconds (<see cref="Character.Confuse"/>).
/// </summary>
public sealed class Confuse : Magick
{
    public const float Range = 14.0f;
    public const float Duration = 15.0f;
    public const string ConfuseSound = "boss_fafnir_confuse";
    public const string ConfusedEffect = "confused";
    public const int CharactersBank = 32;

    public Confuse() : base(MagickType.Confuse, DirectClip)
    { }

    public override bool Execute(Character caster)
    {
        Character? target = Charm.Aimed(caster, Range, _ => true);
        if (target is null)
            return Fail(caster);
        target.Confuse(Duration);
        target.RaiseCue(new SoundCue(ConfuseSound, CharactersBank, target.Position, target.Body.Facing));
        return true;
    }
}
