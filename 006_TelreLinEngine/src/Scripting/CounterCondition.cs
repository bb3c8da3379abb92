/*
 * Condition on a named level counter: the name is hashed, the level supplies the counter, and the
 * shared Compare helper tests it against Value using CompareMethod.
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
using TelreLin.Physics.Characters;
using System.Numerics;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Holds while a level counter compares true against the value.
/// </summary>
public sealed class CounterCondition : ScriptCondition
{
    public string Name { get; set; } = "";

    public CompareMethod CompareMethod { get; set; }

    public int Value { get; set; }

    /// <summary>
    /// The counter is read inside Holds, so the result follows counter changes made between checks.
    /// </summary>
    protected override bool Holds(Character sender) => Compare(CompareMethod, Scene.Level.Counter(Hash(Name)), Value);
}
