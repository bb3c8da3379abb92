using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Buffs;

/// <summary>A buff worn by an entity, with the timer that is running it.</summary>
public sealed class ActiveBuff
{
    /// <summary>What the buff does.</summary>
    public Buff Buff { get; }

    /// <summary>Seconds left.</summary>
    public float Ttl { get; internal set; }

    /// <summary>Whoever applied it, if known.</summary>
    public Character? Giver { get; internal set; }

    /// <summary>Countdown to the next pulse of a damage-over-time buff.</summary>
    internal float Interval { get; set; }
}
