/*
 * Holds a grip. Only Hits is checked for interruptions, not Death. Otherwise the state hands off
 * to GripAttack or Attack, returns to Idle or Move when the grip is gone, and goes through Losing
 * when the grip has to be released.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class GrippingState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Body.AllowRotate = false;
        character.GoToAnimation(character.HasAnimation("idle_grip") ? "idle_grip" : "idle", 0.1f);
        character.Mind?.Done(null);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Hits(character);
        if (state is not null)
        {
            return state;
        }

        if (character.GripAttacking)
        {
            return CharacterStates.GripAttack;
        }

        if (character.Attacking)
        {
            return CharacterStates.Attack;
        }

        if (!character.IsGripping)
        {
            return GoOn(character);
        }

        return character.ShouldReleaseGrip ? Losing(character) : null;
    }

    /// <summary>
    /// Like the release branch in Hits, a grounded character with no grip type drops; otherwise the
    /// push is cancelled, and a template that can be knocked down is knocked down and goes to
    /// KnockDown, while any other goes to Drop.
    /// </summary>
    internal static CharacterState Losing(Character character)
    {
        if (character.Body.IsTouchingGround && character.GripType == GripType.None)
        {
            return CharacterStates.Drop;
        }

        character.Body.CancelPush();
        if (character.Template.CanBeKnockedDown)
        {
            character.KnockDown();
            return CharacterStates.KnockDown;
        }

        return CharacterStates.Drop;
    }

    /// <summary>
    /// Only rotation is restored; AllowMove is left as it is.
    /// </summary>
    protected internal override void Exit(Character character) => character.Body.AllowRotate = true;
}
