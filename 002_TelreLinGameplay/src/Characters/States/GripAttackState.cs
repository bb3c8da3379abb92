/*
 * Runs a grip attack while holding another character. Enter drops invisibility, resets ethereality
 * to the template value, plays the queued grip-attack clip and locks the body. Update lets Death
 * and Hits interrupt, goes back to Gripping when GripAttacking clears, chains queued clips, and
 * leaves for Move or Idle when the grip must be released. Exit notifies the Mind, clears
 * GripAttacking and unlocks the body.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class GripAttackState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.RemoveInvisibility();
        character.IsEthereal = character.Template.IsEthereal;
        string? combo = character.NextGripAttackAnimation;
        if (combo is not null)
        {
            character.GoToAnimation(combo, 0.075f);
        }

        character.NextGripAttackAnimation = null;
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        if (!character.GripAttacking)
        {
            return CharacterStates.Gripping;
        }

        // A queued clip starts only after the current one is done; during attack_recoil it is
        // skipped but still cleared.
        if (ClipDone(character) && character.NextGripAttackAnimation is { } combo)
        {
            if (!character.IsPlaying("attack_recoil"))
            {
                character.GoToAnimation(combo, 0.2f);
            }

            character.NextGripAttackAnimation = null;
            return null;
        }

        if (character.ShouldReleaseGrip)
        {
            character.GripAttacking = false;
            // Uses LengthSquared, unlike GoOn: a movement of length 0.001 has a square of 1e-6,
            // which is still at or above float.Epsilon, so it gives Move; an entangled character
            // always gets Idle.
            return !character.IsEntangled && character.Body.Movement.LengthSquared() >= float.Epsilon
                ? CharacterStates.Move
                : CharacterStates.Idle;
        }

        // For non-players, the Mind is told Done on every update in which the clip is done.
        if (ClipDone(character) && !character.IsPlayer)
        {
            character.Mind?.Done(null);
        }

        return null;
    }

    protected internal override void Exit(Character character)
    {
        character.Mind?.Done(null);
        character.GripAttacking = false;
        character.Body.AllowMove = true;
        character.Body.AllowRotate = true;
    }
}
