/*
 * Handles death. Enter lets go of grips and attachments, releases everything else unless the
 * character is undying, locks the body and plays a death clip chosen by Clip. Update either starts
 * a resurrection when the character is revived, or calls Die once the clip ends or the character
 * is overkilled.
 */
using System;
using System.Linq;

namespace TelreLin.Gameplay.Characters.States;

internal sealed class DeadState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.ReleaseEntanglement();
        character.ReleaseAttachedCharacter();
        character.ReleaseFromGripper();
        if (!character.IsUndying)
        {
            character.ReleaseAll();
        }

        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
        character.GoToAnimation(Clip(character), 0.05f);
    }

    internal static string Clip(Character character)
    {
        if (character.IsDrowning && character.HasAnimation("die_drown"))
        {
            // The list starts with die_drown and adds die_drown1 and die_drown2 when the character
            // has them; with all three and a random value of 0.7, (int)(0.7 × 3) = 2 picks
            // die_drown2, and Math.Min keeps the index inside the list.
            string[] drown = ["die_drown"];
            drown = [.. drown, .. new[] { "die_drown1", "die_drown2" }.Where(character.HasAnimation)];
            return drown[Math.Min((int)(character.NextRandom() * drown.Length), drown.Length - 1)];
        }

        // die1 is used only when it exists and the random value is above 0.5; otherwise die0.
        return character.HasAnimation("die1") && character.NextRandom() > 0.5 ? "die1" : "die0";
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        var clock = character.Animator.Clock;
        // A revive needs positive hit points, IsReviving and no clip playing; the clip it picks is
        // stored in SpawnAnimation for RessurectionState's Enter.
        if (character.HitPoints > 0f && character.IsReviving && !clock.IsPlaying)
        {
            character.SpawnAnimation = character.HasAnimation("revive") ? "revive" : "hit";
            return CharacterStates.Ressurection;
        }

        // Each path is guarded by !IsDead, so Die is called only while the character is not yet
        // marked dead.
        if ((clock.HasFinished && !character.IsDead) || (character.IsOverkilled && !character.IsDead))
        {
            character.Die();
        }

        return null;
    }
}
