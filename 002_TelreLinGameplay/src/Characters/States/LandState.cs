using System.Numerics;
using TelreLin.Gameplay.Characters.States;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>State of the landing after a fall. Goes on when the clip is done.</summary>
internal sealed class LandState : CharacterState {
    protected internal override void Enter(Character character) {
        character.Body.AllowRotate = false;
        character.Body.AllowMove = false;
        character.GoToAnimation("move_jump_end", 0.13f);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        // Being gripped ends the landing at once, even in mid-air.
        if (character.IsGripped) { return GoOn(character); }

        // Still in the air: nothing to do.
        if (!character.Body.IsTouchingGround) { return null; }

        // The recoil clip counts as landing too. Any other clip is replaced, and the clip end is
        // first checked on the next tick.
        if (!character.IsPlaying("move_jump_end") && !character.IsPlaying("attack_recoil")) {
            character.GoToAnimation("move_jump_end", 0.1f);
            return null;
        }

        // Finished the landing clip.
        if (!ClipDone(character)) { return null; }

        return GoOn(character);
    }
}
