namespace TelreLin.Gameplay.Characters.States;

/// <summary>
/// State of the character walking: the walk cycle plays while the body moves (its speed follows
/// the walking speed, see Character's animation scaling), and standing still goes back to idle.
/// </summary>
internal sealed class MoveState : CharacterState
{
    public const string Walk = "move_walk";

    protected internal override void Enter(Character character)
    {
        // Idle's exit locks movement, so walking frees it again; entangled characters keep their
        // locks, as in idle.
        if (!character.IsEntangled)
        {
            character.Body.AllowMove = true;
            character.Body.AllowRotate = true;
        }

        character.GoToAnimation(Walk, 0.25f);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Common(character);
        if (state is not null)
        {
            return state;
        }

        if (character.GripAttacking)
        {
            return CharacterStates.GripAttack;
        }

        if (character.IsAlerted)
        {
            return CharacterStates.Alarm;
        }

        // The same order as idle once movement is out of the way: cast, dash, attack, block.
        if (Casting.Into(character) is { } cast)
        {
            return cast;
        }

        if (character.Dashing)
        {
            return CharacterStates.Dash;
        }

        if (character.Attacking)
        {
            return CharacterStates.Attack;
        }

        if (character.IsBlocking)
        {
            return CharacterStates.Block;
        }

        // Stopped: back to idle, which picks its own clip.
        if (!character.Body.IsMoving)
        {
            return CharacterStates.Idle;
        }

        // A clip that ran out, or was replaced, gives way to the walk cycle again.
        if (!character.IsPlaying(Walk) || ClipDone(character))
        {
            character.GoToAnimation(Walk, 0.25f);
        }

        return null;
    }
}
