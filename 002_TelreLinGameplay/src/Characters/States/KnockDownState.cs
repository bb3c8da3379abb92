/*
 * Three hit-reaction states share one pattern: entry releases any attached character and starts a
 * hit clip, and each update returns the next state, or null to stay. Knock-down plays a fall clip,
 * then a rise clip, then hands on. Flight waits for ground contact and then either hands on or
 * knocks down. A push lasts while the body is pushed.
 */
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>State of the character being knocked down by a hit.</summary>
internal sealed class KnockDownState : CharacterState {
    public const string Down = "hit_stun_begin";
    public const string Up = "hit_stun_end";

    protected internal override void Enter(Character character) {
        character.ReleaseAttachedCharacter();
        character.Body.AllowRotate = false;
        character.GoToAnimation(Down, 0.05f);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        character.IsHit = false;
        character.StandUp();

        CharacterState? move = Death(character) ?? Hits(character);
        if (move is not null) { return move; }

        // When the fall clip ends, or at once if frozen, the rise clip starts. The next time the
        // clip finishes or frozen holds, Down is no longer playing, so the state hands on.
        if (ClipDone(character) || character.Statuses.Has(StatusEffects.Frozen)) {
            if (!character.IsPlaying(Down)) { return GoOn(character); }
            character.GoToAnimation(Up, 0.05f);
        }
        return null;
    }

    protected internal override void Exit(Character character) {
        character.IsHit = false;
        character.StandUp();
    }
}

/// <summary>State of the character being knocked back through the air.</summary>
internal sealed class FlyingState : CharacterState {
    protected internal override void Enter(Character character) {
        character.ReleaseAttachedCharacter();
        character.Body.AllowRotate = false;
        character.GoToAnimation("hit_fly", 0.03f);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        character.IsHit = false;   // cancel further hit animations

        CharacterState? move = Death(character);
        if (move is not null) { return move; }

        // A grip in either direction ends the flight at once, even in mid-air.
        if (character.IsGripping || character.IsGripped) { return GoOn(character); }

        // Not on the ground yet.
        if (!character.Body.IsTouchingGround) { return null; }

        // Landed.
        if (!character.IsKnockedDown) { return GoOn(character); }

        return CharacterStates.KnockDown;
    }

    protected internal override void Exit(Character character) => character.IsHit = false;
}

/// <summary>State of the character being pushed along the floor.</summary>
internal sealed class PushedState : CharacterState {
    protected internal override void Enter(Character character) {
        character.ReleaseAttachedCharacter();
        character.GoToAnimation("hit_slide", 0.05f);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        // A new flight is ignored while being pushed.
        CharacterState? move = Death(character) ?? Hits(character);
        // Death and other hit moves are taken, but a Flying result is dropped, so the push goes on
        // until the body stops being pushed.
        if (move is not null && move != CharacterStates.Flying) { return move; }

        if (!character.Body.IsPushed) { return GoOn(character); }

        return null;
    }
}
