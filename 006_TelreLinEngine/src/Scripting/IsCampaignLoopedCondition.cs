using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics.Characters;
using System;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds in a looped level of a campaign session.
/// </summary>
public sealed class IsCampaignLoopedCondition : ScriptCondition
{
    /// <summary>
    /// Without a session the comparison is false, so this holds only in a campaign session and a
    /// looped scene.
    /// </summary>
    protected override bool Holds(Character sender) => Scene.World.Session?.Type == GameType.Campaign && Scene.Looped;
}
