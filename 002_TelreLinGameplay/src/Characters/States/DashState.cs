/*
 * Plays the clip in NextDashAnimation and holds it until Death or Hits interrupts, a grip turns
 * the dash into Gripping, or the clip finishes and the character returns to Idle or Move.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class DashState : CharacterState
{
    protected internal override void Enter(Character character)
        => character.GoToAnimation(character.NextDashAnimation ?? "None", 0.2f);

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        return character.IsGripping ? CharacterStates.Gripping :
               !ClipDone(character) ? null : GoOn(character);
    }

    /// <summary>
    /// Clearing Dashing keeps IdleState, which checks it, from going straight back into Dash.
    /// </summary>
    protected internal override void Exit(Character character) => character.Dashing = false;
}
