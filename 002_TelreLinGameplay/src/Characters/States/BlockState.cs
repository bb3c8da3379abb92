/*
 * Plays the block clip and holds it until Death or Hits interrupts, Attacking switches to Attack,
 * or IsBlocking clears and the character returns to Idle or Move.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class BlockState : CharacterState
{
    protected internal override void Enter(Character character) => character.GoToAnimation("block", 0.1f);

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        return character.Attacking ? CharacterStates.Attack :
               !character.IsBlocking ? GoOn(character) : null;
    }
}
