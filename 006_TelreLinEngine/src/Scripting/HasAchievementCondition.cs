/*
 * Holds when the game's achievement collection contains Name. The name is matched as the plain
 * string, not hashed like the other script names.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds once the player has earned the achievement.
/// </summary>
public sealed class HasAchievementCondition : ScriptCondition
{
    public string Name { get; set; } = "";

    protected override bool Holds(Character sender) => Scene.Game.Achievements.Contains(Name);
}
