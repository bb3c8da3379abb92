/*
 * Plays the revive clip that DeadState stored in SpawnAnimation, or "hit", with the body locked.
 * When the clip ends the character goes back to Dead if it has no hit points left, or to Idle or
 * Move otherwise; an overkill sends it to Dead at any time.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class RessurectionState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
        character.ForceAnimation(character.SpawnAnimation ?? "hit");
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        if (character.IsOverkilled)
        {
            return CharacterStates.Dead;
        }

        var clock = character.Animator.Clock;
        // && binds tighter than ||, so this reads (finished and not cross-fading) or looping.
        return clock.HasFinished && !clock.IsCrossFading || clock.IsLooping
            ? character.HitPoints <= 0f ? CharacterStates.Dead : GoOn(character)
            : null;
    }

    /// <summary>
    /// Only rotation is restored; AllowMove stays as Enter left it.
    /// </summary>
    protected internal override void Exit(Character character) => character.Body.AllowRotate = true;
}
