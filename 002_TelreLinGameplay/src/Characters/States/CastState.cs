/*
 * Runs a spell cast. Enter drops invisibility and ethereality, plays the clip chosen by
 * Casting.Clip, locks rotation for magicks, and casts at once if a frozen character is
 * self-casting. Update leaves for Dead, Idle, Pushed or KnockDown, then ends the cast through
 * Casting.Walk or Attack when the clip or spell is over. Exit notifies the Mind, stops the spell,
 * resets the cast type and restores rotation.
 */
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Characters.States;

internal sealed class CastState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.RemoveInvisibility();
        character.Ethereal(false, 1f, 1f);
        (string clip, float blend) = Casting.Clip(character);
        character.GoToAnimation(clip, blend);
        if (character.CastType == CastType.Magick)
        {
            character.Body.AllowRotate = false;
        }

        if (character.Statuses.Has(StatusEffects.Frozen) && character.CastType == CastType.Self)
        {
            character.CastSpell(true, null);
        }
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character);
        if (state is not null)
        {
            return state;
        }

        // Hits is not used here: only a push or a knock-down interrupts a cast, so being hit,
        // stunned or entangled does not end it.
        if (character.IsPlaying("idle"))
        {
            return CharacterStates.Idle;
        }

        if (character.Body.IsPushed)
        {
            return CharacterStates.Pushed;
        }

        if (character.IsKnockedDown)
        {
            return CharacterStates.KnockDown;
        }

        var clock = character.Animator.Clock;
        // Force casts are excluded from the looping test, so they end only when the clip finishes,
        // the spell goes inactive, or something interrupts them.
        if ((clock.IsLooping && !clock.IsCrossFading && character.CastType != CastType.Force) || clock.HasFinished)
        {
            return Casting.Walk(character);
        }

        var spell = character.CurrentSpell;
        // The property pattern needs a non-null spell, so having no current spell does not end the
        // cast here.
        if (spell is { IsActive: false })
        {
            return !character.Attacking ? Casting.Walk(character) : CharacterStates.Attack;
        }

        // Becoming frozen mid-cast drops the character to Idle.
        return character.Statuses.Has(StatusEffects.Frozen) ? CharacterStates.Idle : null;
    }

    protected internal override void Exit(Character character)
    {
        character.Mind?.Done(null);
        character.StopSpell();
        character.CastType = CastType.None;
        // Restores the rotation that Enter locks for Magick casts.
        character.Body.AllowRotate = true;
    }
}
