/*
 * Plays the hit clip with rotation locked and holds it until the clip finishes or loops, or the
 * character is frozen, then hands off to Idle or Move. Only Death interrupts it.
 */
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Characters.States;

internal sealed class HitState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Body.AllowRotate = false;
        character.GoToAnimation("hit", 0.1f);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character);
        if (state is not null)
        {
            return state;
        }

        var clock = character.Animator.Clock;
        // Being frozen ends the hit reaction early instead of waiting for the clip.
        return !clock.HasFinished && !clock.IsLooping && !character.Statuses.Has(StatusEffects.Frozen)
            ? null
            : GoOn(character);
    }

    /// <summary>
    /// Clearing IsHit stops Hits from sending the character straight back into this state.
    /// </summary>
    protected internal override void Exit(Character character) => character.IsHit = false;
}
