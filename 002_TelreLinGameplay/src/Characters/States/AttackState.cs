/*
 * Plays a melee attack and chains any queued combo clips until the attack ends. Enter makes the
 * character solid, handles invisibility and starts NextAttackAnimation. Update lets Death and Hits
 * interrupt, limits rotation, starts the next combo clip once the current one ends, and finally
 * returns Idle or Move. Exit notifies the Mind and clears the attack, the spell and the cast type.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class AttackState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Ethereal(false, 1f, 1f);
        // The first attack after casting invisibility keeps it and only resets the flag; any other
        // attack removes invisibility.
        if (character.JustCastInvisible)
        {
            character.JustCastInvisible = false;
        }
        else
        {
            character.RemoveInvisibility();
        }

        character.GoToAnimation(character.NextAttackAnimation ?? "idle", 0.075f);
        // Clearing the slot here matters because Update treats a non-null NextAttackAnimation as a
        // pending combo.
        character.NextAttackAnimation = null;
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        var clock = character.Animator.Clock;
        // Rotation is allowed only while not entangled, and then only during a cross-fade, when
        // AllowAttackRotate is set, or in the first 0.1 of clip time.
        character.Body.AllowRotate = !character.IsEntangled
                                     && (clock.IsCrossFading || character.AllowAttackRotate || clock.Time < 0.1f);

        string? combo = character.NextAttackAnimation;
        // A queued combo starts only after the current clip has fully finished and stopped
        // cross-fading, and only while Attacking is still set.
        if (combo is not null && character.Attacking && !clock.IsCrossFading && clock.HasFinished)
        {
            character.StopSpell();
            // While attack_recoil is playing the combo clip is not started, but it is still
            // cleared, so the combo is dropped.
            if (!character.IsPlaying("attack_recoil"))
            {
                character.GoToAnimation(combo, 0.2f);
            }

            character.NextAttackAnimation = null;
        }

        // With nothing queued and the clip done, the attack ends; an entangled character goes to
        // Idle even if it has movement.
        if (character.NextAttackAnimation is null
            && (clock.HasFinished || (clock.IsLooping && !clock.IsCrossFading)))
        {
            character.Attacking = false;
            return character.Body.Movement.Length() < float.Epsilon || character.IsEntangled
                ? CharacterStates.Idle
                : CharacterStates.Move;
        }

        return null;
    }

    protected internal override void Exit(Character character)
    {
        character.Mind?.Done(null);
        character.Attacking = false;
        character.StopSpell();
        character.CastType = Spells.CastType.None;
    }
}
