namespace TelreLin.Engine.Scripting;

/// <summary>
/// What a <c>counter</c> action does to its level counter (<c>action="inc"</c>, <c>"dec"</c> or
/// <c>"set"</c>).
/// </summary>
public enum CounterChange
{
    /// <summary>Adds the value to the counter.</summary>
    Inc,

    /// <summary>Takes the value off the counter.</summary>
    Dec,

    /// <summary>Puts the counter at the value.</summary>
    Set,
}
