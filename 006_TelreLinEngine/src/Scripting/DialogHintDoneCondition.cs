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
/// Holds once the tutorial's current dialog hint has played out.
/// </summary>
public sealed class DialogHintDoneCondition : ScriptCondition
{
    /// <summary>
    /// This also holds when no hint has been set at all.
    /// </summary>
    protected override bool Holds(Character sender) => Scene.Game.Tutorial.DialogHint is null;
}
