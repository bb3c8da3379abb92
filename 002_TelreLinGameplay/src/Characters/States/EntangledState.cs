/*
 * Keeps an entangled character rooted in place. Entry locks movement and rotation and starts the
 * held clip. Each update checks death, then a player's cast or an attack, then release, and
 * otherwise restarts the clip once it has finished.
 */
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>State of the character being held still by vines.</summary>
internal sealed class EntangledState : CharacterState {
    protected internal override void Enter(Character character) {
        character.Body.AllowMove = false;
        character.Body.AllowRotate = false;
        character.GoToAnimation("spec_entangled", 0.2f);
        character.SpecialIdleAnimation = null;
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        CharacterState? move = Death(character);
        if (move is not null) { return move; }

        if (character.IsPlayer && character.CastType != CastType.None) { return CharacterStates.Cast; }
        if (character.Attacking) { return CharacterStates.Attack; }

        // The state is left only when both the entangled and gripped flags are clear, so a grip
        // keeps the character here after the vines end.
        if (!character.IsEntangled && !character.IsGripped) { return GoOn(character); }

        if (!character.IsPlaying("spec_entangled") && character.Animator.HasFinished) {
            character.GoToAnimation("spec_entangled", 0.1f);
        }
        return null;
    }
}
