/*
 * Shows the stunned clip, or idle_wnd when the character has none, with the body locked until the
 * stun ends. Death and Hits interrupt it, and Exit unlocks movement and rotation.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class StunState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.GoToAnimation(character.HasAnimation("stunned") ? "stunned" : "idle_wnd", 0.35f);
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        // While IsStunned holds and no stronger reaction applies, Hits itself returns Stun, so
        // Update returns this state rather than null; once the stun clears the character goes to
        // Idle.
        CharacterState? state = Death(character) ?? Hits(character);
        return state is not null ? state : character.IsStunned ? null : CharacterStates.Idle;
    }

    protected internal override void Exit(Character character)
    {
        character.Body.AllowMove = true;
        character.Body.AllowRotate = true;
    }
}
