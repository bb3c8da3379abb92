/*
 * Changes a named level counter by its hash: Inc adds Value, Dec adds its negation and Set
 * overwrites the counter.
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
/// Changes a level counter by a step or sets it to a value.
/// </summary>
public sealed class CounterAction : ScriptAction
{
    public string Name { get; set; } = "";

    public CounterChange Action { get; set; }

    public int Value { get; set; }

    protected override void Execute()
    {
        int name = Hash(Name);
        // Any other CounterChange value falls through the switch and changes nothing.
        switch (Action)
        {
            case CounterChange.Inc: Scene.Level.AddToCounter(name, Value); break;
            // Dec reuses AddToCounter with -Value, so Value 3 lowers a counter of 10 to 7, while a
            // negative Value raises it.
            case CounterChange.Dec: Scene.Level.AddToCounter(name, -Value); break;
            case CounterChange.Set: Scene.Level.SetCounter(name, Value); break;
        }
    }
}
