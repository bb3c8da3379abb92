namespace TelreLin.Gameplay.Characters.States;

/// <summary>
/// State of the character in the air after a jump: from the lift-off until the body touches the
/// ground again, which lands it (<see cref="LandState"/>).
/// </summary>
internal sealed class JumpState : CharacterState
{
    public const string Begin = "move_jump_begin";
    public const string Air = "move_jump_mid";

    protected internal override void Enter(Character character)
    {
        // The jump's direction was given at the take-off; the body does not turn in the air.
        character.Body.AllowRotate = false;
        character.GoToAnimation(Begin, 0.1f);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        // IsJumping lasts until the body's next step takes the jump up; until then the body may
        // still report the ground it is leaving.
        if (character.Body.IsJumping || !character.Body.IsTouchingGround)
        {
            // Once the take-off clip is over, the airborne clip holds until the landing.
            if (character.IsPlaying(Begin) && ClipDone(character))
            {
                character.GoToAnimation(Air, 0.1f);
            }

            return null;
        }

        return CharacterStates.Land;
    }

    protected internal override void Exit(Character character) => character.Body.AllowRotate = true;
}
