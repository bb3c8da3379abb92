namespace TelreLin.Content.Particles;

/// <summary>How an effect plays over its duration, the <c>type</c> attribute of its <c>Effect</c> element.</summary>
public enum VisualEffectType
{
    /// <summary>Plays once and ends.</summary>
    Single,
    /// <summary>Starts over at the end of its duration.</summary>
    Loop,
    /// <summary>Holds at the end of its duration and keeps spawning until stopped.</summary>
    ContinuousSpawner,
}
