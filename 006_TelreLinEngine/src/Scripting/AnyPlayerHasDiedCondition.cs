using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds if a player has died in the current level.
/// </summary>
public sealed class AnyPlayerHasDiedCondition : ScriptCondition
{
    /// <summary>
    /// This is a game-wide flag, and the sender plays no part.
    /// </summary>
    protected override bool Holds(Character sender) => Scene.Game.PlayerDiedInLevel;
}
