/*
 * Script actions that drive named level timers. Each one hashes its Name and hands the result to
 * the level. One creates a timer with a start value and a played flag; the other can set the
 * timer's value, its paused state, or both. Both replay by running Execute again.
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
/// Adds a level timer with a start value.
/// </summary>
public sealed class AddTimerAction : ScriptAction
{
    public string Name { get; set; } = "";

    public float Value { get; set; }

    public bool PlayedTimer { get; set; }

    public override void Replay() => Execute();

    protected override void Execute() => Scene.Level.AddTimer(Hash(Name), PlayedTimer, Value);
}

/// <summary>
/// Sets and/or pauses a level timer.
/// </summary>
public sealed class TimerAction : ScriptAction
{
    public string Name { get; set; } = "";

    public float? Value { get; set; }

    public bool? Paused { get; set; }

    public override void Replay() => Execute();

    protected override void Execute()
    {
        int name = Hash(Name);
        // A null Value leaves the timer's time alone, so a node can pause or resume a timer
        // without resetting it. When both are set, the value is applied before the pause state.
        if (Value is { } value)
        {
            Scene.Level.SetTimer(name, value);
        }
        if (Paused is { } paused)
        {
            Scene.Level.PauseTimer(name, paused);
        }
    }
}
