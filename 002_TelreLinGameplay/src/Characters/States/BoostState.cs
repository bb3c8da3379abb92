/*
 * Plays the boost clip and stays in it while boosts are being spent and the cooldown is still
 * running. Death and Hits interrupt it.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class BoostState : CharacterState
{
    protected internal override void Enter(Character character) => character.GoToAnimation("boost", 0.2f);

    protected internal override CharacterState? Update(Character character, float _)
    {
        CharacterState? state = Death(character) ?? Hits(character);
        if (state is not null)
        {
            return state;
        }

        // SpendBoosts is called on every update; when it returns false BoostCooldown is not
        // checked and the state ends through GoOn.
        return character.SpendBoosts() && character.BoostCooldown > 0f ? null : GoOn(character);
    }
}
