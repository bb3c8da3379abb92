using TelreLin.Gameplay.Characters;

namespace TelreLin.Gameplay.Buffs;

/// <summary>A buff worn by an entity, with the timer that is running it.</summary>
public sealed class ActiveBuff
{
    /// <summary>Starts <paramref name="buff"/> with its full time to live, given by <paramref name="giver"/>.</summary>
    public ActiveBuff(Buff buff, Character? giver)
    {
        ArgumentNullException.ThrowIfNull(buff);
        Buff = buff;
        // The countdown copies the buff's Ttl; the buff itself stays unchanged, as with ActiveAura.
        Ttl = buff.Ttl;
        Giver = giver;
        // A damage-over-time buff first pulses one interval after it is put on.
        Interval = DealDamageBuff.Interval;
    }

    /// <summary>What the buff does.</summary>
    public Buff Buff { get; }

    /// <summary>Seconds left.</summary>
    public float Ttl { get; internal set; }

    /// <summary>Whoever applied it, if known.</summary>
    public Character? Giver { get; internal set; }

    /// <summary>Countdown to the next pulse of a damage-over-time buff.</summary>
    internal float Interval { get; set; }
}
