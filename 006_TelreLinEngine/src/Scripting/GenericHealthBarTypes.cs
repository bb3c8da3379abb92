namespace TelreLin.Engine.Scripting;

/// <summary>
/// What a scripted health bar (<see cref="ScriptHealthBar"/>) shows: hit points, a timer running
/// down or up, or a counter.
/// </summary>
public enum GenericHealthBarTypes
{
    /// <summary>Hit points, set from outside; the bar is never advanced by itself.</summary>
    HP,

    /// <summary>A timer running from its duration down to zero.</summary>
    TimerDecreasing,

    /// <summary>A timer running from zero up to its duration.</summary>
    TimerIncreasing,

    /// <summary>A count running up to its target.</summary>
    Counter,
}
