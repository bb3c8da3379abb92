using System;
using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Spells;
using TelreLin.Gameplay.Spells.Effects;

using System.Numerics;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>
/// Shared behaviour for havoc and fear.
/// </summary>
internal static class Panicking {
    /// <summary>Speed factor while panicking or feared.</summary>
    public const float Slow = 0.8f;

    /// <summary>Speed factor while stumbling.</summary>
    public const float StumbleSpeed = 0.6f;

    /// <summary>A wandering way, mostly ahead of the character.</summary>
    public static Vector3 Wander(Character character, float dt) {
        // The random offset is centred by the minus 0.5. At dt 0.016 and a value of 1, the angle
        // turns by 0.5 * 60 * 0.016 = 0.48 rad.
        character.WanderAngle = WrapAngle(character.WanderAngle + (((float)character.NextRandom() - 0.5f) * 60f * dt));

        var jitter = new Vector3(MathF.Cos(character.WanderAngle), 0, MathF.Sin(character.WanderAngle));
        // Facing is weighted 4 against a unit jitter. With a unit facing, the way leans at most
        // about 14.5 degrees (asin 1/4) off it.
        Vector3 direction = character.Body.Facing * 4f + jitter;
        return direction.LengthSquared() > 1e-12f ? Vector3.Normalize(direction) : character.Body.Facing;
    }

    /// <summary>Straight away from the fear spot.</summary>
    public static Vector3 Away(Character character) {
        // Y is zeroed so fleeing stays on the ground plane.
        var away = character.Position - character.FearPosition;
        away.Y = 0;
        away.X += 0.0001f;                                 // keep it defined when we stand on it
        return Vector3.Normalize(away);
    }

    /// <summary>The normalised way, or `fallback` when there is none.</summary>
    public static Vector3 Or(Vector3 way, Vector3 fallback) =>
        way.LengthSquared() > 1e-6f ? Vector3.Normalize(way) : fallback;

    /// <summary>Gives the wanted movement back to the body.</summary>
    public static void GiveBack(Character character) {
        // Clearing it lets the next Enter save a fresh movement through ??=.
        if (character.WantedMovement is { } movement) {
            character.Body.Movement = movement;
            character.WantedMovement = null;
        }
    }

    /// <summary>
    /// This keeps the angle within [-pi, pi], so repeated drift never grows it without bound.
    /// </summary>
    private static float WrapAngle(float angle) => MathF.IEEERemainder(angle, 2f * MathF.PI);
}

/// <summary>
/// State of the character being afraid -- or just feeling like it.
/// </summary>
internal sealed class PanicState : CharacterState {
    protected internal override void Enter(Character character) {
        character.RemoveInvisibility();
        character.ReleaseAttachedCharacter();
        character.Body.AllowMove = true;
        character.Body.AllowRotate = true;
        // ??= keeps a movement saved earlier, rather than overwriting it with panicked movement.
        character.WantedMovement ??= character.Body.Movement;

        bool stumble = character.IsStumbling;
        character.Body.RunBackward = stumble;
        character.GoToAnimation(stumble ? "move_stumble" : "move_panic", 0.2f);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        CharacterState? move = Death(character);
        if (move is not null) { return move; }
        if (character.IsPlayer && character.CastType != CastType.None) { return CharacterStates.PanicCast; }
        if (character.IsEntangled) { return CharacterStates.Entangled; }

        // The wander angle is advanced every tick, including the tick that leaves for Idle.
        Vector3 wander = Panicking.Wander(character, dt);

        // Neither feared nor panicking any more.
        if (!character.IsFeared && !character.IsPanicking && !character.IsStumbling) {
            return CharacterStates.Idle;
        }

        if (!character.IsFeared && !character.IsPanicking) {
            // Stumbling: run backwards, with a wobble.
            if (!character.Body.RunBackward) {
                character.Body.RunBackward = true;
                character.GoToAnimation("move_stumble", 0.2f);
            }
            // This scales whatever multiplier is already set, rather than replacing it.
            character.Body.SpeedMultiplier *= Panicking.StumbleSpeed;
            var away = -character.Body.Facing;
            character.Body.Movement = Panicking.Or(away * 4f + wander, away);
            return null;
        }

        character.Body.SpeedMultiplier *= Panicking.Slow;
        // Players steer by their saved wanted movement, and others by their current body movement.
        Vector3 player = character.IsPlayer ? character.WantedMovement ?? Vector3.Zero : character.Body.Movement;

        if (character.IsPanicking) {
            // MaxPanic is the share given to wandering. For example, 0.75 mixes three parts wander
            // with one part wanted movement, and 1 ignores the input.
            float blend = character.Template.MaxPanic;
            character.Body.Movement = player.LengthSquared() > 1e-6f
                ? Panicking.Or(wander * blend + player * (1f - blend), wander)
                : wander;
            return null;
        }

        // Feared: half away from the fear, half the wanted movement.
        player = character.WantedMovement ?? Vector3.Zero;
        Vector3 stampede = Panicking.Away(character);
        character.Body.Movement = player.LengthSquared() > 1e-6f
            ? Panicking.Or(stampede * 0.5f + player * 0.5f, stampede)
            : stampede;
        return null;
    }

    protected internal override void Exit(Character character) {
        character.Body.RunBackward = false;
        Panicking.GiveBack(character);
    }
}

/// <summary>State of the character panicking while casting.</summary>
internal sealed class PanicCastState : CharacterState {
    protected internal override void Enter(Character character) {
        character.RemoveInvisibility();
        character.Body.AllowMove = true;
        character.Body.AllowRotate = true;
        character.WantedMovement ??= character.Body.Movement;
        character.CastSpell(true);
    }

    protected internal override CharacterState? Update(Character character, float dt) {
        CharacterState? move = Death(character);
        if (move is not null) { return move; }
        if (character.IsEntangled) { return CharacterStates.Entangled; }

        SpellEffect? effect = character.CurrentSpell;
        // Without an active spell, or for a weapon cast, the character drops back to plain panic.
        if (effect is null || !effect.IsActive || character.CastType == CastType.Weapon) {
            return CharacterStates.Panic;
        }

        Vector3 wander = Panicking.Wander(character, dt);

        // A caster that is only panicking, not feared, leaves this state.
        if (!character.IsFeared) { return GoOn(character); }

        // Feared: walk away from the fear, with a wander to it -- no change of
        // speed, unlike plain panic.
        Vector3 away = Panicking.Away(character);
        character.Body.Movement = Panicking.Or(away + wander, away);
        return null;
    }

    protected internal override void Exit(Character character) {
        // Clearing the cast type stops Panic from turning straight back into PanicCast for a
        // player.
        character.StopSpell();
        character.CastType = CastType.None;
        Panicking.GiveBack(character);
    }
}
