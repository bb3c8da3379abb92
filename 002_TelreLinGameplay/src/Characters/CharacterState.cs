/*
 * Runs each character through a per-frame state machine. A state's Update either returns the next
 * state or null to stay where it is, and Enter and Exit are hooks that a state may override. The
 * shared helpers Death, Hits and Actions test transitions in a fixed priority order, and Common
 * chains them, so death beats hit reactions and hit reactions beat voluntary actions.
 * CharacterStates holds one instance of each state, shared by every character, so all
 * per-character data is read and written through the Character passed in.
 */
using System;

using TelreLin.Gameplay.Characters.States;
using TelreLin.Gameplay.Combat;
using TelreLin.Physics.Characters;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// States carry the per-frame rules; the shared instances live in <see cref="CharacterStates"/>.
/// </summary>
public abstract class CharacterState
{
    /// <summary>
    /// Returns the state to switch to, or null to stay in this one; dt is the frame time, and most
    /// of the shown states ignore it.
    /// </summary>
    protected internal abstract CharacterState? Update(Character character, float dt);

    protected internal virtual void Enter(Character character)
    {
    }

    protected internal virtual void Exit(Character character)
    {
    }

    /// <summary>
    /// Removes every occurrence of "State" from the type name, so KnockDownState prints as
    /// "KnockDown" and PanicCastState as "PanicCast".
    /// </summary>
    public override string ToString() => GetType().Name.Replace("State", "", StringComparison.Ordinal);

    /// <summary>
    /// Bloat takes priority over death: a bloating character with 0 hit points goes to Bloat, not
    /// Dead; otherwise Dead needs an overkill or HitPoints at or below 0.
    /// </summary>
    protected static CharacterState? Death(Character character)
        => character.IsBloating ? CharacterStates.Bloat
            : character.IsOverkilled || character.HitPoints <= 0f ? CharacterStates.Dead : null;

    /// <summary>
    /// The checks run in priority order and the first match wins, so their order decides which
    /// reaction a character shows when several flags are set at once.
    /// </summary>
    protected static CharacterState? Hits(Character character)
    {
        CharacterBody body = character.Body;
        // Flying is checked before Pushed because Pushed only needs IsPushed; a push while
        // airborne, not jumping and not held becomes Flying instead.
        if (!body.IsJumping && body.IsPushed && !body.IsTouchingGround && !character.IsGripped)
        {
            return CharacterStates.Flying;
        }

        // Being gripped counts as entanglement unless the grip is a Ride; an attacking character
        // is not pulled into Entangled here.
        if ((character.IsEntangled || (character.IsGripped && character.GripType != GripType.Ride))
            && !character.Attacking)
        {
            return CharacterStates.Entangled;
        }

        if (body.IsPushed)
        {
            return CharacterStates.Pushed;
        }

        if (character.IsKnockedDown)
        {
            return CharacterStates.KnockDown;
        }

        // On the ground with no grip type the character drops; otherwise the push is cancelled and
        // KnockDown is called, but this call does not return KnockDown and falls through to the
        // Hit and Stun checks.
        if (character.IsGripping && character.ShouldReleaseGrip)
        {
            if (body.IsTouchingGround && character.GripType == GripType.None)
            {
                return CharacterStates.Drop;
            }

            body.CancelPush();
            character.KnockDown();
        }

        if (character.IsHit)
        {
            return CharacterStates.Hit;
        }

        return character.IsStunned ? CharacterStates.Stun : null;
    }

    protected static CharacterState? Actions(Character character)
    {
        if (character.Body.IsJumping && !character.IsGripping)
        {
            return CharacterStates.Jump;
        }

        if ((character.IsPanicking || character.IsStumbling || character.IsFeared) && !character.IsEntangled)
        {
            return CharacterStates.Panic;
        }

        // With boosts banked but no shield to boost and no self shield, the count is reset to 0,
        // so Boost is not tried again on later frames.
        if (character.Boosts > 0)
        {
            if (character.ShieldToBoost() is not null || character.SelfShield is not null)
            {
                return CharacterStates.Boost;
            }

            character.Boosts = 0;
        }

        // A Ride grip does not put the character into Gripping.
        return character.IsGripping && character.GripType != GripType.Ride ? CharacterStates.Gripping : null;
    }

    /// <summary>
    /// The ?? chain returns the first non-null result, so Hits runs only when Death found nothing,
    /// and Actions runs only when both found nothing.
    /// </summary>
    protected static CharacterState? Common(Character character)
        => Death(character) ?? Hits(character) ?? Actions(character);

    /// <summary>
    /// Any movement length at or above float.Epsilon counts as moving.
    /// </summary>
    protected static CharacterState GoOn(Character character)
        => character.Body.Movement.Length() < float.Epsilon ? CharacterStates.Idle : CharacterStates.Move;

    /// <summary>
    /// Finished alone is not enough; a clip still cross-fading does not count as done.
    /// </summary>
    protected static bool ClipDone(Character character)
        => character.Animator.HasFinished && !character.Animator.Clock.IsCrossFading;
}

/// <summary>
/// The shared state instances a character moves between.
/// </summary>
public static class CharacterStates
{
    /// <summary>
    /// One instance per state, shared by every character; Update methods return these references,
    /// so a new state needs a field here before anything can transition into it.
    /// </summary>
    public static readonly CharacterState Idle = new IdleState();
    public static readonly CharacterState Move = new MoveState();
    public static readonly CharacterState Hit = new HitState();
    public static readonly CharacterState KnockDown = new KnockDownState();
    public static readonly CharacterState Flying = new FlyingState();
    public static readonly CharacterState Pushed = new PushedState();
    public static readonly CharacterState Stun = new StunState();
    public static readonly CharacterState Entangled = new EntangledState();
    public static readonly CharacterState Jump = new JumpState();
    public static readonly CharacterState Cast = new CastState();
    public static readonly CharacterState Charge = new ChargeState();
    public static readonly CharacterState Bloat = new BloatState();
    public static readonly CharacterState Land = new LandState();
    public static readonly CharacterState Dead = new DeadState();
    public static readonly CharacterState Ressurection = new RessurectionState();
    public static readonly CharacterState Attack = new AttackState();
    public static readonly CharacterState Block = new BlockState();
    public static readonly CharacterState Dash = new DashState();
    public static readonly CharacterState Alarm = new AlarmState();
    public static readonly CharacterState Busy = new BusyState();
    public static readonly CharacterState Boost = new BoostState();
    public static readonly CharacterState Panic = new PanicState();
    public static readonly CharacterState PanicCast = new PanicCastState();
    public static readonly CharacterState Gripping = new GrippingState();
    public static readonly CharacterState GripAttack = new GripAttackState();
    public static readonly CharacterState Drop = new DropState();
}
