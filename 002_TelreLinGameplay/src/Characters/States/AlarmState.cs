/*
 * Plays an alert clip, spec_alert0 for a discovery and spec_alert1 otherwise, then hands back to
 * Idle or Move once the clip is over; only Death can interrupt it.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class AlarmState : CharacterState
{
    protected internal override void Enter(Character character)
        => character.GoToAnimation(character.Alert == AlertMode.Discover ? "spec_alert0" : "spec_alert1", 0.2f);

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character);
        if (state is not null)
        {
            return state;
        }

        var clock = character.Animator.Clock;
        // Stays while an attack clip is queued or the clip is still running; a looping clip counts
        // as over once it is no longer cross-fading.
        return character.NextAttackAnimation is not null
               || (!clock.HasFinished && !(clock.IsLooping && !clock.IsCrossFading))
            ? null
            : GoOn(character);
    }

    /// <summary>
    /// Clearing IsAlerted keeps IdleState, which checks it, from sending the character straight
    /// back here.
    /// </summary>
    protected internal override void Exit(Character character) => character.IsAlerted = false;
}
