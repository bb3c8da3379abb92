/*
 * Holds when the game's InCutscene flag is off. It reads only that flag, so cutscene bars still
 * sliding out after a cutscene ends do not keep it false.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds while no cutscene plays.
/// </summary>
public sealed class NoCutsceneActiveCondition : ScriptCondition
{
    protected override bool Holds(Character sender) => !Scene.Game.InCutscene;
}
