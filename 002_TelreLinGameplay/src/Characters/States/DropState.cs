/*
 * Plays DropAnimation, or "hit" if none is set, with the body locked, and clears Attacking on
 * every update. Only Death interrupts it; the state ends through GoOn once the clip is done or
 * looping.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class DropState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.GoToAnimation(character.DropAnimation ?? "hit", 0.1f);
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        character.Attacking = false;
        CharacterState? state = Death(character);
        return state is not null ? state :
               !ClipDone(character) && !(character.Animator?.Clock.IsLooping ?? false) ? null : GoOn(character);
    }
}
