using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Characters.States;

/// <summary>
/// State of a player holding a charging cast (a force projectile or a push, see
/// <see cref="CastRules.Charges"/>): the power builds with the charge clip's play time, the
/// character turns slowly, and letting the button go casts at the power reached.
/// </summary>
internal sealed class ChargeState : CharacterState
{
    public const string Clip = "cast_charge";

    protected internal override void Enter(Character character)
    {
        character.RemoveInvisibility();
        character.Ethereal(false, 1f, 1f);
        character.SpellPower = 0f;
        character.SlowForCharge();
        character.GoToAnimation(Clip, 0.075f);
        character.RaiseCue(new SoundCue(Casting.ChargeSound, Casting.SpellsBank, character.Position, character.Body.Facing));
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        // As in the cast state, only death, a push and a knock-down break the charge.
        CharacterState? state = Death(character);
        if (state is not null)
        {
            return state;
        }

        if (character.Body.IsPushed)
        {
            return CharacterStates.Pushed;
        }

        if (character.IsKnockedDown)
        {
            return CharacterStates.KnockDown;
        }

        var clock = character.Animator.Clock;
        float before = character.SpellPower;
        character.SpellPower = CastRules.Charge(clock.Time, clock.Clip?.Duration ?? 0f);
        // Full charge is announced once, by the loop that runs until the charge ends.
        if (before < 1f && character.SpellPower >= 1f)
        {
            character.RaiseCue(new SoundCue(Casting.ChargeLoopSound, Casting.SpellsBank, character.Position, character.Body.Facing));
        }

        // Letting the button go releases the charge into the cast.
        return character.HeldCast != character.CastType ? CharacterStates.Cast : null;
    }

    protected internal override void Exit(Character character)
        => character.RaiseCue(new SoundStopCue(Casting.ChargeLoopSound));
}
