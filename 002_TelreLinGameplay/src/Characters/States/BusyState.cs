/*
 * Freezes the character in place with a confused emote until IsBusy clears, unless Death or Hits
 * interrupts first. Exit clears IsBusy and unlocks movement and rotation whichever way the state
 * is left.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class BusyState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
        character.GoToAnimation("emote_confused0", 0.2f);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        return state is not null ? state : character.IsBusy ? null : CharacterStates.Idle;
    }

    protected internal override void Exit(Character character)
    {
        character.IsBusy = false;
        character.Body.AllowMove = true;
        character.Body.AllowRotate = true;
    }
}
