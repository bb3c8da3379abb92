/*
 * Holds when the named level timer, looked up by hash, compares true against Value by
 * CompareMethod through the shared Compare helper. The timer is read inside Holds, so the result
 * follows the timer's current value.
 */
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
/// Holds while a level timer compares true against the value.
/// </summary>
public sealed class TimerCondition : ScriptCondition
{
    public string Name { get; set; } = "";

    public CompareMethod CompareMethod { get; set; }

    public float Value { get; set; }

    protected override bool Holds(Character sender) => Compare(CompareMethod, Scene.Level.Timer(Hash(Name)), Value);
}
