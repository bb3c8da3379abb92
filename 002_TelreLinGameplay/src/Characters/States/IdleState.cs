/*
 * Acts as the hub state that every character returns to between actions. Enter notifies the Mind,
 * unlocks the body unless entangled, and picks an idle clip. Update first runs Common, then checks
 * grip attacks, entanglement, alerts, movement, casting, dashing, attacking and blocking in that
 * order, and refreshes the idle clip each time one is done. Exit locks movement and clears the
 * special idle.
 */
using TelreLin.Gameplay.Combat;
using TelreLin.Physics.Characters;

namespace TelreLin.Gameplay.Characters.States;

internal sealed class IdleState : CharacterState
{
    protected internal override void Enter(Character character)
    {
        character.Mind?.Done(null);
        if (!character.IsEntangled)
        {
            character.Body.AllowMove = true;
            character.Body.AllowRotate = true;
        }

        // Clip priority on entering is special idle, then wounded (poisoned), then aggressive,
        // then plain idle.
        if (character.SpecialIdleAnimation is { } special)
        {
            character.GoToAnimation(special, 0.2f);
            return;
        }

        if (character.Statuses.Has(StatusEffects.Poisoned))
        {
            character.GoToAnimation("idle_wnd", 0.2f);
            return;
        }

        if (character.IsAggressive)
        {
            character.GoToAnimation("idle_agg", 0.2f);
            return;
        }

        // Switching back from an aggressive or wounded idle uses a longer 0.3 blend instead of
        // 0.2.
        bool wasAuxiliaryIdle = character.IsPlaying("idle_agg") || character.IsPlaying("idle_wnd");
        character.GoToAnimation("idle", wasAuxiliaryIdle ? 0.3f : 0.2f);
    }

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Common(character);
        if (state is not null)
        {
            return state;
        }

        if (character.GripAttacking)
        {
            return CharacterStates.GripAttack;
        }

        // Hits already sends a non-Ride grip to Entangled unless Attacking is set, so this check
        // catches a None grip while attacking, before the Attack check below.
        if (character.IsGripped && character.GripType == GripType.None)
        {
            return CharacterStates.Entangled;
        }

        if (character.IsAlerted)
        {
            return CharacterStates.Alarm;
        }

        if (character.Body.IsMoving)
        {
            return CharacterStates.Move;
        }

        // Casting.Into returns null for non-players and when no cast type is set, so AI casts do
        // not start here.
        if (Casting.Into(character) is { } cast)
        {
            return cast;
        }

        if (character.Dashing)
        {
            return CharacterStates.Dash;
        }

        if (character.Attacking)
        {
            return CharacterStates.Attack;
        }

        if (character.IsBlocking)
        {
            return CharacterStates.Block;
        }

        // When the clip is done it is restarted or replaced; here poisoned and aggressive take
        // priority over the special idle, unlike Enter, and plain idle uses a 0.5 blend.
        if (ClipDone(character))
        {
            if (character.Statuses.Has(StatusEffects.Poisoned))
            {
                character.GoToAnimation("idle_wnd", 0.3f);
            }
            else if (character.IsAggressive)
            {
                character.GoToAnimation("idle_agg", 0.2f);
            }
            else if (character.SpecialIdleAnimation is { } special)
            {
                character.GoToAnimation(special, 0.1f);
            }
            else
            {
                character.GoToAnimation("idle", 0.5f);
            }
        }

        return null;
    }

    protected internal override void Exit(Character character)
    {
        // AllowMove is turned off here, and IdleState's Enter turns it back on when not entangled;
        // clearing SpecialIdleAnimation means a special idle lasts for a single stay in Idle.
        character.Body.AllowMove = false;
        character.SpecialIdleAnimation = null;
    }
}
