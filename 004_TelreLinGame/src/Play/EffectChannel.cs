using System.Collections.Concurrent;

namespace TelreLin.Game.Play;

/// <summary>
/// One-way play-thread -> render-thread queue: effect triggers
/// and cues cross as values, never as live objects.
/// </summary>
public sealed class EffectChannel
{
    public ConcurrentQueue<EffectCommand> Commands { get; } = new();
    /// <summary>
    /// Ids of effects that have ended, keyed like EffectCommand.Id.
    /// </summary>
    public ConcurrentQueue<long> Ended { get; } = new();
}
