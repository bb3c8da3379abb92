/*
 * Holds when Scene.Game.InstalledDlc contains the single Type set on the condition; an empty
 * collection makes it fail for every Type.
 */
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Props;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;
using TelreLin.Physics.Characters;
using System;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds while the DLC is installed.
/// </summary>
public sealed class HasDlcCondition : ScriptCondition
{
    public Dlc Type { get; set; }

    protected override bool Holds(Character sender) => Scene.Game.InstalledDlc.Contains(Type);
}
