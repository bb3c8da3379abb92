/*
 * Holds a bloating character until IsBloatKilled is set, then moves it to Dead; nothing else ends
 * this state.
 */
namespace TelreLin.Gameplay.Characters.States;

internal sealed class BloatState : CharacterState
{
    protected internal override CharacterState? Update(Character character, float _)
        => character.IsBloatKilled ? CharacterStates.Dead : null;
}
