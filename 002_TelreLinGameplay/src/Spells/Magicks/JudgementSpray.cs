using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// <c>MagickType.JudgementSpray</c> ("cast_magick_global"): the caster sets off a judgement volley.
/// </summary>
public sealed class JudgementSpray : Magick
{
    public const string FireSound = "woot_magick_judgment_fire";

    public JudgementSpray() : base(MagickType.JudgementSpray, "cast_magick_global") {}

    public override bool Execute(Character caster)
    {
        // Returns false without Fail with no manager or at 512 or more entities; no sound plays
        // then.
        if (caster.Manager is not { } manager || manager.Entities.Count >= EntityManager.Capacity) return false;

        manager.Add(new JudgementVolley(caster));

        // The fire sound plays at once.
        caster.RaiseCue(new SoundCue(FireSound, SoundBank.Additional, caster.Position, caster.Body.Facing));

        return true;
    }
}
